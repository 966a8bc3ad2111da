namespace TORLATIX.ValvaRia.RM
{
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System;
    using Database.RuleMachineService;

    /// <summary>
    /// Base Class of the RuleMachineHost
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class BaseRMHost
    {
        #region Constants

        /// <summary>
        /// AppService Regel
        /// </summary>
        public const string RULE_APPSERVICE = "1001";

        /// <summary>
        /// MasterService Regel
        /// </summary>
        public const string RULE_MASTER = "1002";

        /// <summary>
        /// Konverter Regel
        /// </summary>
        public const string RULE_CONVERTER = "1004";

        /// <summary>
        /// Merger Regel
        /// </summary>
        public const string RULE_MERGER = "1005";
        /// <summary>
        /// Übergabe Regel
        /// </summary>
        public const string RULE_TRANSFER = "1006";
        /// <summary>
        /// Datenaustausch Regel
        /// </summary>
        public const string RULE_DATAEXCHANGE = "1007";
        /// <summary>
        /// Papierdruck Regel
        /// </summary>
        public const string RULE_PRINTING = "1008";
        /// <summary>
        /// Encoder Regel
        /// </summary>
        public const string RULE_ENCODER = "1009";

        #region MasterService
        /// <summary>
        /// Master 'Aufrufen' Position ID
        /// </summary>
        public const string POS_MASTER_DEFAULT = "0101";

        /// <summary>
        /// Master 'Backup/Laden' Position ID (Laden/Erstellen Master.mdb)
        /// </summary>
        public const string POS_MASTER_BACKUP_1 = "0102";

        /// <summary>
        /// Master 'Backup/Sichern' Position ID (Kopie erstellen)
        /// </summary>
        public const string POS_MASTER_BACKUP_2 = "0103";

        /// <summary>
        /// Master 'Drop/Löschen' Position ID (Laden)
        /// </summary>
        public const string POS_MASTER_DROP_1 = "0104";

        /// <summary>
        /// Master 'Drop/Löschen' Position ID (Drop StP)
        /// </summary>
        public const string POS_MASTER_DROP_2 = "0105";

        /// <summary>
        /// Master 'Create/Erstellen' Position ID (Create StP)
        /// </summary>
        public const string POS_MASTER_CREATE_2 = "0107";

        /// <summary>
        /// Master 'Create/Erstellen' Position ID (Initialize)
        /// </summary>
        public const string POS_MASTER_CREATE_1 = "0106";

        /// <summary>
        /// Master 'Init/Tabellen Daten setzen' Position ID (Connect)
        /// </summary>
        public const string POS_MASTER_INIT_1 = "0108";

        /// <summary>
        /// Master 'Init/Tabellen Daten setzen' Position ID (Insert/Update Data)
        /// </summary>
        public const string POS_MASTER_INIT_2 = "0109";
        #endregion MasterService

        #region Converter
        /// <summary>
        /// Konverter Position ID
        /// </summary>
        public const string POS_CONVERTER_DEFAULT = "0201";
        #endregion Converter

        #region Merger

        /// <summary>
        /// Merger Standard-Implementierung
        /// </summary>
        public const string POS_MERGER_DEFAULT = "0301";
        #endregion Merger

        /// <summary>
        /// AppService Position ID
        /// </summary>
        public const string POS_APPSERVICE_DEFAULT = "0801";
        #endregion Constants

        #region ModulName

        /// <summary>
        /// Fortschrittsanzeige - ohne Angabe
        /// </summary>
        public const string RM_PROGRESS_NONE = "None";

        /// <summary>
        /// Fortschrittsanzeige - Dos - Fenster
        /// </summary>
        public const string RM_PROGRESS_DOSBOX = "DOSBox";

        /// <summary>
        /// Fortschrittsanzeige - Logfile
        /// </summary>
        public const string RM_PROGRESS_LOGFILE = "Logfile";

        /// <summary>
        /// Fortschrittsanzeige - GUI
        /// </summary>
        public const string RM_PROGRESS_GUI = "GUI";

        /// <summary>
        /// Debug-Anzeige - ohne Angabe
        /// </summary>
        public const string RM_DEBUG_NONE = "None";

        /// <summary>
        /// Debug-Anzeige - Dos - Fenster
        /// </summary>
        public const string RM_DEBUG_DOSBOX = "DOSBox";

        /// <summary>
        /// Debug-Anzeige - Logfile
        /// </summary>
        public const string RM_DEBUG_LOGFILE = "Logfile";

        /// <summary>
        /// Debug-Anzeige - GUI
        /// </summary>
        public const string RM_DEBUG_GUI = "GUI";

        #endregion ModulName

        /// <summary>
        /// Lädt die Parameter der Methode zur übergebenen PositionID
        /// </summary>
        /// <param name="rule">Regel</param>
        /// <param name="positionID">ID der Regelposition</param>
        /// <param name="methodCond">Bedingung</param>
        /// <param name="methodExec">Ausführung</param>
        /// <param name="methodResult">Ergebnis</param>
        /// <param name="paramsCond">Parameter der Bedingung</param>
        /// <param name="paramsExec">Parameter der Ausführung</param>
        /// <param name="paramsResult">Parameter des Ergebnisses</param>
        /// <returns>Position Definition</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PositionDefinition GetMethods(Rule rule, string positionID, out RMMethod methodCond, out RMMethod methodExec, out RMMethod methodResult, out RMParameter paramsCond, out RMParameter paramsExec, out RMParameter paramsResult)
        {
            // All six outputs start as null, so a caller has to check each of them; any step that
            // fails later just leaves its output null.
            methodCond = methodExec = methodResult = null;
            paramsCond = paramsExec = paramsResult = null;
            string library = null;
            // Only the positions listed here get a library path. Any other position ID leaves
            // library null, and each method found below then gets a null LibraryName.
            switch (positionID)
            {
            #region MasterService
                case POS_MASTER_DEFAULT:
                case POS_MASTER_BACKUP_1:
                case POS_MASTER_BACKUP_2:
                case POS_MASTER_DROP_1:
                case POS_MASTER_DROP_2:
                case POS_MASTER_CREATE_1:
                case POS_MASTER_CREATE_2:
                case POS_MASTER_INIT_1:
                case POS_MASTER_INIT_2:
                    library = Path.Combine(Core.Core.Application.Directory, Constants.LIBRARY_MASTER_SERVICE);
                    break;
            #endregion MasterService
            #region Converter
                case POS_CONVERTER_DEFAULT:
                    library = Path.Combine(Core.Core.Application.Directory, Constants.LIBRARY_CONVERTER);
                    break;
            #endregion Converter
            #region Merger
                    case POS_MERGER_DEFAULT:
                        library = Path.Combine(Core.Core.Application.Directory, Constants.LIBRARY_MERGER);
                    break;
            #endregion Merger
            #region AppService
                case POS_APPSERVICE_DEFAULT:
                    library = Path.Combine(Core.Core.Application.Directory, Constants.LIBRARY_APPSERVICE);
                    break;
            #endregion AppService
            }

            // This stays null when rule is null, when no position of the rule has this ID, or when
            // the lookup throws. The return value and every out parameter are then null.
            PositionDefinition positionDefinition = null;

            // Methode bestimmen
            if (rule != null)
            {
                // A position whose PositionDefinition is null throws here. The catch swallows it,
                // and the later steps then fail on the null definition and are skipped silently
                // too.
                try
                {
                    // The first matching position wins, so if a rule has the same position ID
                    // twice, only the earlier one is used.
                    positionDefinition = rule.RulePositions.AsEnumerable().Where(r => r.PositionDefinition.ID == positionID).Select(r => r.PositionDefinition).FirstOrDefault();
                }
                catch
                {
                    // Fehler unterdrücken
                }
                // If no PreConditionExec method exists, FirstOrDefault gives null and the next
                // line throws, so methodCond stays null and paramsCond is never built.
                try
                {
                    // Only the first method of each type counts; any further PreConditionExec
                    // entries are ignored.
                    methodCond = positionDefinition.RMMethods.AsEnumerable().Where(r => r.MethodType == RMMethodType.PreConditionExec).FirstOrDefault();
                    methodCond.LibraryName = library;
                
                    // Parameter setzen
                    paramsCond = new RMParameter(methodCond.MethodParameter);
                }
                catch
                {
                    // Fehler unterdrücken
                }
                // Each step has its own try block, so a missing condition method does not stop the
                // execution and result methods from loading.
                try
                {
                    // An Exec method found here has its LibraryName overwritten with the path
                    // chosen above, even when that path is null.
                    methodExec = positionDefinition.RMMethods.AsEnumerable().Where(r => r.MethodType == RMMethodType.Exec).FirstOrDefault();
                    methodExec.LibraryName = library;
                    // Parameter setzen
                    paramsExec = new RMParameter(methodExec.MethodParameter);
                }
                catch
                {
                    // Fehler unterdrücken
                }
                // When AfterExec is missing, methodExec can still be set while methodResult and
                // paramsResult stay null.
                try
                {
                    methodResult = positionDefinition.RMMethods.AsEnumerable().Where(r => r.MethodType == RMMethodType.AfterExec).FirstOrDefault();
                    methodResult.LibraryName = library;
                    // Parameter setzen
                    paramsResult = new RMParameter(methodResult.MethodParameter);
                }
                catch
                {
                    // Fehler unterdrücken
                }
            }

            return positionDefinition;
        }

        /// <summary>
        /// Ermittle die evtl. Fehlermeldung einer Regelposition oder Null
        /// </summary>
        /// <param name="rule">Regel</param>
        /// <param name="positionID">ID der Regelposition</param>
        /// <returns>Fehlermeldung oder auch Null</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMessageFromRule(Rule rule, string positionID)
        {
            // Every missing link (null rule, no matching position, null Result or Entry, no
            // "Message" entry) throws here and ends up as null.
            try
            {
                // Only the first position with this ID is read, so duplicates behave the same way
                // as in GetMethods.
                RMParameterEntry[] entries = rule.RulePositions.AsEnumerable().Where(r => r.PositionDefinition.ID == positionID).FirstOrDefault().Result.Entry;
                RMParameterEntry entry = entries.Where(r => r.EntryName == "Message").FirstOrDefault();
                // string.Concat turns a null EntryValue into an empty string, so "entry found but
                // no value" gives "" rather than null.
                return string.Concat(entry.EntryValue);
            }
            catch
            {
                // Keine Meldung verfügbar
                return null;
            }
        }
    }
}
