using System;

namespace CoreToolKit.IO
{
    /// <summary>Associe des discriminants JSON à des types.</summary>
    public interface ITypeDiscriminatorRegistry
    {
        string DiscriminatorPropertyName { get; }
        bool TryGet(string discriminator, out Type type);
        bool TryGetDiscriminator(Type type, out string discriminator);
    }
}
