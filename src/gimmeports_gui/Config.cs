/*
 * Holds settings that System.Text.Json reads and writes, with JsonInclude making each public field
 * serialized. The constructor starts every set empty and the client size at 1024 by 480, so a new
 * instance has no null collections.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json.Serialization;

namespace gimmeports_gui
{
    public class Config
    {
        [JsonInclude] public HashSet<int> TCPBlacklist;
        [JsonInclude] public HashSet<int> UDPBlacklist;
        [JsonInclude] public HashSet<string> ProcessPathsToPersist;
        [JsonInclude] public Size ClientSize;
        [JsonInclude] public bool AutoTrack;
        [JsonInclude] public bool DoNotAutoRoute;

        public Config()
        {
            TCPBlacklist = new();
            UDPBlacklist = new();
            ProcessPathsToPersist = new();
            ClientSize = new(1024, 480);
        }
    }
}
