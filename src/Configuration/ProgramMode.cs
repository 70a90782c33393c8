namespace InstalatorCore.Configuration
{
    /// <summary>
    /// Which catalog the program uses; the URLs can be pointed at another server.
    /// </summary>
    public static class ProgramMode
    {
        public static Mode Mode { get; set; } = Mode.Production;
        public static string ProductionData { get; set; } = "https://storage.example/storage/Instalator/RalsavelDB.json";
        public static string TestData { get; set; } = "https://storage.example/storage/Instalator/Test/RalsavelDB.json";

        public static string GetDataUrl() => Mode == Mode.Test ? TestData : ProductionData;
    }
}
