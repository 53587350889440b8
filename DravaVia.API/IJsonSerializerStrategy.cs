using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DravaVia.API
{
    [GeneratedCode("simple-json", "1.0.0")]
    public interface IJsonSerializerStrategy
    {
        bool TrySerializeNonPrimitiveObject(object input, out object output);
        object DeserializeObject(object value, Type type);
    }
}
