/*
 * Stand-in for part of the game engine's API (not the real engine): a read-only view over parsed JSON
 * (block and item type attributes) and the JSON text reader. A view over a missing key still exists
 * as an object: Exists is false and every As* gives its default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

public class JsonObject
{
    public JToken Token { get; }

    public JsonObject(JToken token) { Token = token; }

    public JsonObject this[string key] => new JsonObject((Token as JObject)?[key]);

    public bool Exists => Token != null;

    public string AsString(string defaultValue) =>
        Token is JValue { Type: not JTokenType.Null } ? Token.ToObject<string>() : defaultValue;

    public float AsFloat(float defaultValue) =>
        Token?.Type is JTokenType.Float or JTokenType.Integer ? Token.ToObject<float>() : defaultValue;

    // defaultDomain would apply to asset locations inside the array; plain values ignore it.
    public T[] AsArray<T>(T[] defaultValue, string defaultDomain) =>
        Token is JArray a ? a.ToObject<T[]>() : defaultValue;
}

public static class JsonUtil
{
    // Newtonsoft reads the relaxed JSON the game's files use: unquoted keys, single quotes, comments.
    public static T FromString<T>(string text) => JsonConvert.DeserializeObject<T>(text);
}
