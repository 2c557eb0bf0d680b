/*
 * Tags each ServiceIdentifier kind with its domain kind, node kind, URI name and whether the name
 * must be paired with an index. ServiceIdentifier reads it through reflection.
 */
using System;

namespace Keyence.VSSdk.Comm.Domain
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    internal class ServiceAttribute : Attribute
    {
        public ServiceAttribute(DomainIdentifier.DomainKind domainKind, NodeType.Kind nodeKind, string uri, bool needsIndex = false)
        {
            DomainKind = domainKind;
            NodeKind = nodeKind;
            Uri = uri;
            NeedsIndex = needsIndex;
        }

        public DomainIdentifier.DomainKind DomainKind { get; }
        public NodeType.Kind NodeKind { get; }
        public string Uri { get; }
        public bool NeedsIndex { get; }
    }

}
