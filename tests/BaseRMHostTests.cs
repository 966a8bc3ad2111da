/*
 * Checks BaseRMHost.GetMethods and GetMessageFromRule against one rule from MakeRule with four
 * positions: master with all three method types, converter without the after-execution one, the ID
 * "0999" with only an execution method, and merger with an execution method plus a Message result.
 * Every method's parameter XML carries a "name" entry, so a test can tell which parsed set landed
 * in which out value. The constructor fixes Application.Directory to "/apps" so expected library
 * paths can be built with Path.Combine. The assembly attribute turns off parallel runs because
 * that directory is shared static state.
 */
using System.IO;
using System.Linq;
using TORLATIX.ValvaRia.RM.Database.RuleMachineService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORLATIX.ValvaRia.RM.Tests
{
    public class BaseRMHostTests
    {
        private static RMMethod Method(RMMethodType type, string name)
        {
            var p = new RMParameter();
            p.SetValue("name", name);
            return new RMMethod { MethodType = type, MethodParameter = p.ToXml() };
        }

        private static RulePosition Position(string id, params RMMethod[] methods)
        {
            return new RulePosition { PositionDefinition = new PositionDefinition { ID = id, RMMethods = methods } };
        }

        private static Rule MakeRule()
        {
            var all = new[] { Method(RMMethodType.PreConditionExec, "cond"), Method(RMMethodType.Exec, "exec"), Method(RMMethodType.AfterExec, "result") };
            // Only this position has a Result, so only it yields a message.
            var message = Position(BaseRMHost.POS_MERGER_DEFAULT, Method(RMMethodType.Exec, "exec"));
            message.Result = new PositionResult { Entry = new[] { new RMParameterEntry { EntryName = "Message", EntryValue = "done" } } };
            return new Rule
            {
                RulePositions = new[]
                {
                    Position(BaseRMHost.POS_MASTER_DEFAULT, all),
                    Position(BaseRMHost.POS_CONVERTER_DEFAULT, Method(RMMethodType.PreConditionExec, "cond"), Method(RMMethodType.Exec, "exec")),
                    Position("0999", Method(RMMethodType.Exec, "exec")),
                    message
                }
            };
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the directory is reset before every one.
        /// </summary>
        public BaseRMHostTests()
        {
            TORLATIX.Core.Core.Application.Directory = "/apps";
        }

        [Fact]
        public void GetMethodsGivesTheThreeMethodsWithLibraryAndParameters()
        {
            RMMethod cond, exec, result;
            RMParameter pCond, pExec, pResult;
            PositionDefinition definition = BaseRMHost.GetMethods(MakeRule(), BaseRMHost.POS_MASTER_DEFAULT, out cond, out exec, out result, out pCond, out pExec, out pResult);

            Assert.Equal(BaseRMHost.POS_MASTER_DEFAULT, definition.ID);
            string library = Path.Combine("/apps", Constants.LIBRARY_MASTER_SERVICE);
            Assert.All(new[] { cond, exec, result }, m => Assert.Equal(library, m.LibraryName));
            Assert.Equal(RMMethodType.PreConditionExec, cond.MethodType);
            Assert.Equal(RMMethodType.AfterExec, result.MethodType);
            // The sets come back in the order condition, execution, result, each parsed from its
            // own method's XML.
            Assert.Equal(new object[] { "cond", "exec", "result" }, new[] { pCond, pExec, pResult }.Select(p => p.GetValue("name")));
        }

        [Fact]
        public void GetMethodsChoosesTheLibraryByPositionAndSkipsMissingMethods()
        {
            RMMethod cond, exec, result;
            RMParameter pCond, pExec, pResult;
            // The converter position has no AfterExec method, so result and pResult stay null
            // while the execution method still gets the converter library.
            BaseRMHost.GetMethods(MakeRule(), BaseRMHost.POS_CONVERTER_DEFAULT, out cond, out exec, out result, out pCond, out pExec, out pResult);
            Assert.Equal(Path.Combine("/apps", Constants.LIBRARY_CONVERTER), exec.LibraryName);
            Assert.Equal("exec", pExec.GetValue("name"));
            Assert.Null(result);
            Assert.Null(pResult);

            // "0999" matches none of the default position IDs, so the method is returned but its
            // LibraryName stays null.
            BaseRMHost.GetMethods(MakeRule(), "0999", out cond, out exec, out result, out pCond, out pExec, out pResult);
            Assert.NotNull(exec);
            Assert.Null(exec.LibraryName);
            Assert.Null(cond);

            // No position in the rule has this ID, so the definition comes back null and the
            // checked out values are null too.
            Assert.Null(BaseRMHost.GetMethods(MakeRule(), BaseRMHost.POS_APPSERVICE_DEFAULT, out cond, out exec, out result, out pCond, out pExec, out pResult));
            Assert.Null(exec);
            Assert.Null(pExec);
        }

        [Fact]
        public void GetMessageFromRuleReadsTheMessageEntry()
        {
            Assert.Equal("done", BaseRMHost.GetMessageFromRule(MakeRule(), BaseRMHost.POS_MERGER_DEFAULT));
            // The master position has no Result, which gives null rather than an exception.
            Assert.Null(BaseRMHost.GetMessageFromRule(MakeRule(), BaseRMHost.POS_MASTER_DEFAULT));
        }
    }
}
