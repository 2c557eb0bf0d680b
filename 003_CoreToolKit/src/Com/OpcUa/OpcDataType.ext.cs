/*
 * Maps OPC UA built-in data type values from the Opc.UaFx library to the CLR types that can hold
 * such values, through a single extension method with no shared state. Each enum value has its own
 * case, and values with no direct CLR counterpart fall back to object.
 */
using Opc.UaFx;
using System;
using System.Xml;

namespace CoreToolKit.Com.OpcUa
{
    /// <summary>
    /// <see cref="OpcDataType"/> 의 확장 메서드 모음
    /// </summary>
    public static class OpcDataTypeExtensions
    {
        /// <summary>
        /// <see cref="OpcDataType"/>을 대응하는 C# 데이터 타입으로 매핑합니다.
        /// InvalidType 및 그 외의 값은 <see cref="object"/>로 매핑합니다.
        /// </summary>
        public static Type ToSystemType(this OpcDataType dataType)
        {
            // Every case returns at once, so there is no fall-through and the order of the cases
            // does not change the result.
            switch (dataType)
            {
                // Null carries no value of its own, so the most general type is returned.
                case OpcDataType.Null:
                    return typeof(object);
                case OpcDataType.Boolean:
                    return typeof(bool);
                case OpcDataType.SByte:
                    return typeof(sbyte);
                case OpcDataType.Byte:
                    return typeof(byte);
                case OpcDataType.Int16:
                    return typeof(short);
                case OpcDataType.UInt16:
                    return typeof(ushort);
                case OpcDataType.Int32:
                    return typeof(int);
                case OpcDataType.UInt32:
                    return typeof(uint);
                case OpcDataType.Int64:
                    return typeof(long);
                case OpcDataType.UInt64:
                    return typeof(ulong);
                case OpcDataType.Float:
                    return typeof(float);
                case OpcDataType.Double:
                    return typeof(double);
                case OpcDataType.String:
                    return typeof(string);
                case OpcDataType.DateTime:
                    return typeof(DateTime);
                case OpcDataType.Guid:
                    return typeof(Guid);
                // An OPC UA ByteString is a byte sequence, so it maps to a byte array rather than
                // to string.
                case OpcDataType.ByteString:
                    return typeof(byte[]);
                case OpcDataType.XmlElement:
                    return typeof(XmlElement);
                case OpcDataType.NodeId:
                    return typeof(OpcNodeId);
                // ExpandedNodeId, QualifiedName, LocalizedText, ExtensionObject, Variant and
                // DiagnosticInfo all map to object here, so callers get no narrower type for them.
                case OpcDataType.ExpandedNodeId:
                    return typeof(object);
                case OpcDataType.StatusCode:
                    return typeof(OpcStatus);
                case OpcDataType.QualifiedName:
                    return typeof(object);
                case OpcDataType.LocalizedText:
                    return typeof(object);
                case OpcDataType.ExtensionObject:
                    return typeof(object);
                case OpcDataType.DataValue:
                    return typeof(OpcValue);
                case OpcDataType.Variant:
                    return typeof(object);
                case OpcDataType.DiagnosticInfo:
                    return typeof(object);
                // Number is treated as abstract and gives object, while Integer and UInteger give
                // the 32-bit int and uint types.
                case OpcDataType.Number:
                    return typeof(object);
                case OpcDataType.Integer:
                    return typeof(int);
                case OpcDataType.UInteger:
                    return typeof(uint);
                // Enumeration returns the System.Enum base type, not any specific enum type.
                case OpcDataType.Enumeration:
                    return typeof(Enum);
                case OpcDataType.InvalidType:
                    return typeof(object);
                // Any value not named above, such as an integer cast to OpcDataType, also gives
                // object instead of throwing.
                default:
                    return typeof(object);
            }
        }
    }
}
