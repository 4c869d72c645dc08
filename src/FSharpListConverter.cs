/*
 * Lets Newtonsoft.Json store F# lists as plain JSON arrays and read them back. On write, a
 * non-null list is turned into an array before being serialized. On read, the JSON is first
 * deserialized into a List<T> of the element type, and OfSeq is then invoked by reflection to
 * build the F# list; JSON null, as written for a null list, is read back as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.FSharp.Collections;
using Newtonsoft.Json;
using Lantenix.Common.ExtensionMethods;

namespace Lantenix.Common.RavenDb
{
    // https://ravendb.net/articles/read-reference-a-custom-json-serializer-version-5
    public class FSharpListConverter : JsonConverter
    {
        
        /// <summary>
        /// This is the open generic OfSeq, looked up once for the class; ReadJson closes it over
        /// each element type.
        /// </summary>
        static readonly MethodInfo _ofSeqMethod = typeof(ListModule).GetMethod("OfSeq");

        

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value.IfNullReturn(() => value).Else(nonNullValue => Enumerable.ToArray((dynamic)nonNullValue)));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // CanConvert only accepts FSharpList<>, so there is exactly one generic argument for
            // Single to return.
            var elementType = objectType.GetGenericArguments().Single();

            var convert = _ofSeqMethod.MakeGenericMethod(elementType);

            // A List<T> is used as the intermediate because OfSeq accepts any sequence.
            var list = serializer.Deserialize(reader, typeof(List<>).MakeGenericType(elementType));

            return list == null ? null : convert.Invoke(null, new[] { list });

        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(FSharpList<>);
        }
    }
}
