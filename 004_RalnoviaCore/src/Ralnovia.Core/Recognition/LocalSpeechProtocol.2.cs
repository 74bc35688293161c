using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralnovia.Core.Recognition;

public enum LocalSpeechPacket : byte
{
    Initialize = 1,
    Ready = 2,
    Start = 3,
    Started = 4,
    Audio = 5,
    Finish = 6,
    Preview = 7,
    Final = 8,
    Error = 9,
    Cancel = 10,
    Canceled = 11,
}
