/*
 * Turns a JSON description of a mnemonic's schema into one typed attribute object. Parse reads the
 * three fields shared by every mnemonic (type, permission, referenceable), then switches on the
 * "type" string to choose a sealed subclass. Each subclass reads its limits from the nested "body"
 * object, under a key equal to that same type name. Missing fields fall back to zero, an empty
 * choice list, None permission or False referenceable instead of throwing. A type string that
 * matches no case, including a missing one, yields the Other subclass.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Keyence.VSSdk
{
    public abstract class VSMnemonicAttribute
    {
        // Mnemonicの型
        public VSMnemonicType Type { get; }

        // Mnemonicのアクセス権（ReadWrite/ReadOnly/None）
        public VSMnemonicPermission Permission { get; }

        // Mnemonicが操作リストで参照可能かどうか
        public VSMnemonicReferenceable Referenceable { get; }

        /// <summary>
        /// Called only through each subclass constructor, which passes its own fixed
        /// VSMnemonicType, so Type always agrees with the runtime subclass.
        /// </summary>
        internal VSMnemonicAttribute(VSMnemonicType type, VSMnemonicPermission permission, VSMnemonicReferenceable referenceable)
        {
            Type = type;
            Permission = permission;
            Referenceable = referenceable;
        }

        /// <summary>
        /// Returns null only when json itself is null; for any non-null object, every branch
        /// returns a new attribute instance.
        /// </summary>
        internal static VSMnemonicAttribute Parse(JObject json)
        {
            if (json == null)
            {
                return null;
            }

            // Type, Permission, Referenceable はすべてのMnemonicに共通する属性情報
            var type = json["type"]?.Value<string>();
            var permission = ParsePermission(json["permission"]?.Value<string>());
            var referenceable = ParseReferenceable(json["referenceable"]?.Value<string>());

            // 以下、Mnemonicの型(type)で分岐
            var body = json["body"] as JObject;
            // If "body" is absent or is not an object, body is null, and every detail lookup below
            // short-circuits through ?. to its default.
            switch (type)
            {
                // Integer型
                case "intType":
                    {
                        var detail = body?["intType"] as JObject;
                        // Example:
                        // {"type":"intType","body":{"intType":{"minValue":0,"maxValue":100}}}
                        // gives Min 0 and Max 100. Without maxValue, Max becomes 0.
                        var min = detail?["minValue"]?.Value<int>() ?? 0;
                        var max = detail?["maxValue"]?.Value<int>() ?? 0;
                        return new VSMnemonicAttributeInteger(permission, referenceable, min, max);
                    }

                // Double型
                case "decimalType":
                    {
                        var detail = body?["decimalType"] as JObject;
                        var min = detail?["minValue"]?.Value<double>() ?? 0;
                        var max = detail?["maxValue"]?.Value<double>() ?? 0;
                        return new VSMnemonicAttributeDouble(permission, referenceable, min, max);
                    }

                // Long型
                case "longlongType":
                    {
                        var detail = body?["longlongType"] as JObject;
                        long min = detail?["minValue"]?.Value<long>() ?? 0;
                        long max = detail?["maxValue"]?.Value<long>() ?? 0;
                        return new VSMnemonicAttributeLongLong(permission, referenceable, min, max);
                    }

                // String型
                case "stringType":
                    {
                        var detail = body?["stringType"] as JObject;
                        // The JSON "maxLength" is stored as MaxByteLength on the string subclass.
                        var maxLength = detail?["maxLength"]?.Value<int>() ?? 0;
                        return new VSMnemonicAttributeString(permission, referenceable, maxLength);
                    }

                // Enum型 あるいは Boolean型(VSのMnemonicでは選択肢が(true,false)のときに"enumType"扱いとするため、型にかかわらずこちらに該当する場合がある)
                case "enumType":
                    {
                        var detail = body?["enumType"] as JObject;
                        // The nested "type" decides between Boolean and Enum, so a mnemonic is
                        // Boolean only when it is exactly "Boolean" (case-sensitive); anything
                        // else, including missing, becomes Enum.
                        var typeSpecified = detail?["type"]?.Value<string>();

                        // 選択肢
                        var selectable = detail?["selectable"];
                        // If "selectable" is missing or is not an array, the cast gives null and
                        // ParseEnumChoices returns an empty list, so Choices is never null.
                        var choices = ParseEnumChoices(selectable as JArray);

                        // Boolean型として解釈
                        if (typeSpecified == "Boolean")
                        {
                            return new VSMnemonicAttributeBoolean(permission, referenceable, choices);
                        }

                        // Enum型として解釈
                        return new VSMnemonicAttributeEnum(permission, referenceable, choices);
                    }

                // Image型
                case "imageType":
                    {
                        // Image dimensions sit one level deeper than the other types' limits,
                        // under "desc". A missing level leaves both Width and Height at 0.
                        var detail = body?["imageType"]?["desc"] as JObject;
                        var width = detail?["width"]?.Value<int>() ?? 0;
                        var height = detail?["height"]?.Value<int>() ?? 0;
                        return new VSMnemonicAttributeImage(permission, referenceable, width, height);
                    }

                // その他
                default:
                    {
                        // A switch on a null string also lands here, so JSON without a "type" key
                        // still yields an Other attribute with the parsed permission.
                        return new VSMnemonicAttributeOther(permission, referenceable);
                    }
            }
        }

        // public可 文字列形式アクセス権設定をVSに変換
        private static VSMnemonicPermission ParsePermission(string s)
        {
            // Null or unrecognised strings map to None, the same as an explicit "none", so a
            // missing field grants no access. Matching is exact and lowercase.
            switch (s)
            {
                case "readwrite": return VSMnemonicPermission.ReadWrite;
                case "readonly": return VSMnemonicPermission.ReadOnly;
                case "none": return VSMnemonicPermission.None;
                default: return VSMnemonicPermission.None;
            }
        }

        // public可 文字列形式の操作リスト設定をVSに変換
        private static VSMnemonicReferenceable ParseReferenceable(string s)
        {
            // Only the exact lowercase string "true" gives True; "True", "1" or a missing field
            // all give False.
            return (s == "true") ? VSMnemonicReferenceable.True : VSMnemonicReferenceable.False;
        }

        // public可 文字列形式の選択肢設定をVSに変換
        private static IReadOnlyList<VSEnumChoice> ParseEnumChoices(JArray selectable)
        {
            // Always returns a non-null list that keeps the source order, and callers store it
            // directly as Choices.
            var list = new List<VSEnumChoice>();
            if (selectable == null)
            {
                return list;
            }

            // Cast<JObject> throws InvalidCastException as soon as it reaches an element that is
            // not a JSON object; such an element is not skipped.
            foreach (var itemJObj in selectable.Cast<JObject>())
            {
                // Value
                var value = itemJObj["symbolString"]?.Value<string>();

                // Ordinal
                var ordinal = itemJObj["ordinal"]?.Value<int>() ?? 0;

                // Entries without "symbolString" are dropped. An entry without "ordinal" is kept
                // with ordinal 0, so ordinals may repeat.
                if (value != null)
                {
                    list.Add(new VSEnumChoice(value, ordinal));
                }
            }

            return list;
        }
    }
}
