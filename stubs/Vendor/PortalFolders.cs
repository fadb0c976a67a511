// Stand-in for the DORRINEX Online portal server: what the code sends to it is written into the outbox folder
// (stubs.ini [Portal] Ausgang, default <DataPath>/Portal/Ausgang), one JSON file per message; what the code fetches
// from it is read from the inbox folder ([Portal] Eingang, default <DataPath>/Portal/Eingang).
using System;
using System.IO;
using Newtonsoft.Json;

namespace Akte.Stubs
{
    public static class PortalOutbox
    {
        /// <summary>Writes one message: &lt;time&gt;_&lt;type&gt;_&lt;guid&gt;.json with the type, tenant and content.</summary>
        public static string Send(string messageType, object content)
        {
            var file = Path.Combine(StubSettings.Folder("Ausgang", "Portal/Ausgang"),
                $"{DateTime.Now:yyyyMMddHHmmssfff}_{messageType}_{Guid.NewGuid():N}.json");
            var message = new { MessageType = messageType, TenantId = StubSettings.Get("Portal", "QueueId", ""), Content = content };
            File.WriteAllText(file, JsonConvert.SerializeObject(message, Formatting.Indented));
            return file;
        }
    }

    public static class PortalInbox
    {
        /// <summary>Reads &lt;name&gt;.json of the inbox; default when there is none.</summary>
        public static T Read<T>(string name) where T : class
        {
            var file = Path.Combine(StubSettings.Folder("Eingang", "Portal/Eingang"), name + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : null;
        }
    }
}
