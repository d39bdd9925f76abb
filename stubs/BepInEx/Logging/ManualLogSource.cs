// Stand-in for BepInEx's ManualLogSource (the loader can't be had here): each line goes to the
// stand-in record as a "log" entry "[{source}] {message}".
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data) => Add(data);
        public void LogWarning(object data) => Add(data);
        public void LogInfo(object data) => Add(data);

        private void Add(object data) => StandIn.Report.Add("log", $"[{SourceName}] {data}");
    }
}
