/*
 * Extends HttpContent to deserialise an XML response body with XmlSerializer, into either a
 * generic type or a type given at runtime. Each call builds a new serializer and reads the whole
 * stream; malformed XML surfaces as XmlSerializer's InvalidOperationException.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace XR.External
{
    public static class HttpContentExtensions
    {
        public static async Task<T> ReadAsXMLAsync<T>(this HttpContent content)
        {
            var stream = await content.ReadAsStreamAsync();
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stream);
        }

        public static async Task<Object> ReadAsXMLAsync(this HttpContent content, Type type)
        {
            var stream = await content.ReadAsStreamAsync();
            XmlSerializer serializer = new XmlSerializer(type);
            return serializer.Deserialize(stream);
        }
    }
}
