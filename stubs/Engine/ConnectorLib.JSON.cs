// Stand-in for ConnectorLib.JSON, the client app's message types: a request names an effect and its
// viewer, a response answers it with a status. Each goes over the wire as one JSON object.
using System.Text.Json.Serialization;

namespace ConnectorLib.JSON
{
    /// <summary>
    /// This stub writes the status as its member name, such as "Success", and numbers its six
    /// members 0 to 5; ConnectorLib sends the status as a number from a longer list, in which
    /// Paused, Resumed and Finished are 6, 7 and 8.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<EffectStatus>))]
    public enum EffectStatus { Success, Failure, Retry, Finished, Paused, Resumed }

    public enum StandardErrors
    {
        Unavailable, DelayedEffect, StateError, TooBusy, Invalid, RetryTemp, RetryBusy, PlayerUnavailable,
        MESSAGE_NOT_READY, MESSAGE_INVALID_STATE, MESSAGE_NOT_AVAILABLE, UNAVAILABLE_EFFECT_STATUS, UnknownEffect,
    }

    public class EffectRequest
    {
        [JsonPropertyName("id")] public uint ID { get; set; }
        [JsonPropertyName("code")] public string code { get; set; }
        [JsonPropertyName("viewer")] public string viewer { get; set; }
    }

    public class EffectResponse
    {
        public EffectResponse(uint id, EffectStatus status, string message = "") { this.id = id; this.status = status; this.message = message; }

        public uint id { get; }
        public EffectStatus status { get; }
        public string message { get; }

        public static EffectResponse Success(uint id) => new EffectResponse(id, EffectStatus.Success);
        public static EffectResponse Finished(uint id) => new EffectResponse(id, EffectStatus.Finished);
        public static EffectResponse Paused(uint id) => new EffectResponse(id, EffectStatus.Paused);
        public static EffectResponse Resumed(uint id) => new EffectResponse(id, EffectStatus.Resumed);
        public static EffectResponse Retry(uint id) => new EffectResponse(id, EffectStatus.Retry);
        public static EffectResponse Retry(uint id, StandardErrors error) => new EffectResponse(id, EffectStatus.Retry, error.ToString());
        public static EffectResponse Failure(uint id, StandardErrors error, string message = null) =>
            new EffectResponse(id, EffectStatus.Failure, message ?? error.ToString());
    }
}
