/*
 * Turns one JSON sensor message into a Telegram, taking the payload hex, time, signal strength and
 * gateway identifier from the deserialised LobaroMqttFrame and its nested LobaroMbusData. Their
 * other properties are deserialised but not used here.
 */
using System.Text.Json.Serialization;
using MilaTix.PayloadPluginBase.DataTypes;

namespace DataFiles;

public static class LobaroMessageParser
{
    public static Telegram? ParseSensorDataJson(string jsonStringdata)
    {
        var dataObj = System.Text.Json.JsonSerializer.Deserialize<LobaroMqttFrame>(jsonStringdata);

        // Stays null when the JSON is the literal null, so callers must handle a null result.
        Telegram? t = null;

        if (dataObj != null)
        {
            var gwId = dataObj.GatewayImei;

            // Skips the first two hex characters, i.e. the first byte, before decoding the rest.
            var content = DataConverters.Base.Decode16(dataObj.MbusData.RawWithCrc[2..]);

            // Matching is exact and case-sensitive; anything else, including null, maps to
            // Unknown.
            var ff = dataObj.MbusData.FrameFormat switch
            {
                "A" => FrameFormat.FormatA,
                "B" => FrameFormat.FormatB,
                _ => FrameFormat.Unknown,
            };

            // Time is read as milliseconds since the Unix epoch, so 1500 lands one and a half
            // seconds after it.
            t = new(DateTime.UnixEpoch.AddMilliseconds(dataObj.Time), content, dataObj.Rssi, SignalType.RSSI)
            {
                FrameFormat = ff,
                WrittenFormat = ff
            };

            // The gateway identifier travels in ExtraData under the key GatewayImei.
            t.ExtraData.Add("GatewayImei", gwId);
        }

        return t;
    }

}

class LobaroMqttFrame
{
    [JsonPropertyName("gwImei")]
    public string GatewayImei { get; set; }

    [JsonPropertyName("mainValue")]
    public string MainValue { get; set; }

    [JsonPropertyName("rssi")]
    public int Rssi { get; set; }

    [JsonPropertyName("time")]
    public long Time { get; set; }

    [JsonPropertyName("mbus")]
    public LobaroMbusData MbusData { get; set; }
}

class LobaroMbusData
{
    [JsonPropertyName("Raw")]
    public string Raw { get; set; }

    [JsonPropertyName("RawWithCrc")]
    public string RawWithCrc { get; set; }

    [JsonPropertyName("FrameFormat")]
    public string FrameFormat { get; set; }

    [JsonPropertyName("Length")]
    public int Length { get; set; }

    [JsonPropertyName("Id")]
    public int Id { get; set; }

    [JsonPropertyName("IdString")]
    public string IdString { get; set; }

    [JsonPropertyName("HeaderKnown")]
    public bool HeaderKnown { get; set; }

    [JsonPropertyName("PayloadKnown")]
    public bool PayloadKnown { get; set; }

    [JsonPropertyName("CrcValid")]
    public bool CrcValid { get; set; }

    [JsonPropertyName("HasCrc")]
    public bool HasCrc { get; set; }

    [JsonPropertyName("SourceType")]
    public string SourceType { get; set; }

    [JsonPropertyName("FormatFrame")]
    public string FormatFrame { get; set; }
}
