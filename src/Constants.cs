namespace TORLATIX.ValvaRia.RM
{
    /// <summary>
    /// File names of the module libraries that BaseRMHost.GetMethods joins to the application
    /// directory.
    /// </summary>
    public static class Constants
    {
        public const string LIBRARY_MASTER_SERVICE = "MasterService.dll";
        public const string LIBRARY_CONVERTER = "Converter.dll";
        public const string LIBRARY_MERGER = "Merger.dll";
        public const string LIBRARY_APPSERVICE = "AppService.dll";
    }
}
