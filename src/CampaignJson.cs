/*
 * Reads and writes campaign data through one shared set of Json.NET settings, and hands Vector3
 * and LevelData to Unity's JsonUtility so that Unity's own serialization decides their JSON shape.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Ixlaza;

internal static class CampaignJson
{
    /// <summary>
    /// With TypeNameHandling.None, no type names are written and none are honoured on read. With
    /// Replace, deserialization builds fresh collections rather than appending to ones a
    /// constructor already filled.
    /// </summary>
    static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.None,
        MaxDepth = 32,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = { new NativeValueConverter() }
    };

    internal static string Write(object value) => JsonConvert.SerializeObject(value, Settings);
    internal static T Read<T>(string value) => JsonConvert.DeserializeObject<T>(value, Settings);

    // Unity values are round-tripped through Unity's own JSON instead of being constructed by Json.NET.
    sealed class NativeValueConverter : JsonConverter
    {
        public override bool CanConvert(Type type) => type == typeof(Vector3) || type == typeof(LevelData);
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
            => JToken.Parse(JsonUtility.ToJson(value)).WriteTo(writer);
        /// <summary>
        /// The whole nested token is loaded, compacted back to text and parsed again by
        /// JsonUtility, so the reader moves past the entire object.
        /// </summary>
        public override object? ReadJson(JsonReader reader, Type type, object? existing, JsonSerializer serializer)
            => JsonUtility.FromJson(JToken.Load(reader).ToString(Formatting.None), type);
    }
}
