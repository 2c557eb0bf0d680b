/*
 * Client, server or any node, compared by value, with Any matching every kind. For example,
 * AnyNode equals ClientNode and ServerNode, but ClientNode and ServerNode are not equal. Only the
 * three static instances exist, since the constructor is private.
 */
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class NodeType : ValueObjectBase<NodeType>
    {
        public static readonly NodeType ClientNode = new NodeType(Kind.Client);
        public static readonly NodeType ServerNode = new NodeType(Kind.Server);
        public static readonly NodeType AnyNode = new NodeType(Kind.Any);

        public enum Kind
        {
            Client,
            Server,
            Any
        }

        private NodeType(Kind value)
        {
            Value = value;
        }

        private Kind Value { get; }

        protected override bool EqualsCore(NodeType other)
        {
            if (Value == Kind.Any || other.Value == Kind.Any)
            {
                return true;
            }
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}
