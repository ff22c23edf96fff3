/*
 * Minimal plugin that only logs a start message with its configured port and a stop message.
 */
namespace FAS
{
    public class ExamplePlugin : PluginBaseServer
    {
        public override void Start()
        {
            Output.WriteLine("ExamplePlugin gestartet auf Port " + Settings.Port);
        }

        public override void Stop()
        {
            Output.WriteLine("ExamplePlugin gestoppt");
        }
    }
}
