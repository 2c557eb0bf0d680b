/*
 * Carries a fetched mnemonic value of any type together with its status. ToString renders the
 * value on Success and a spreadsheet-style error marker for each cell error status. It returns an
 * empty string for NotExecuted and "---" for any status without its own case, such as Failed,
 * NotPermit or ParseError. Because of this, ToString alone cannot tell a failed fetch from a real
 * value; read Status as well.
 */
namespace Keyence.VSSdk
{
    // public可 Mnemonicの値と取得処理の成否を格納する
    public struct VSMnemonicValue<T>
    {
        // 値取得処理結果
        public VSGetStatus Status { get; }

        // Mnemonicの値
        public T Value { get; }

        internal VSMnemonicValue(VSGetStatus status, T value)
        {
            Status = status;
            Value = value;
        }

        // public可 Mnemonicの値を文字列形式で返す。
        // 戻り値: 文字列形式MvnemonicValue
        public override string ToString()
        {
            switch (Status)
            {
                case VSGetStatus.Success:
                    // A null Value on Success prints as an empty string, the same output as
                    // NotExecuted.
                    return Value?.ToString() ?? "";
                case VSGetStatus.NotExecuted:
                    return "";
                case VSGetStatus.CellNullError:
                    return "#NULL!";
                case VSGetStatus.CellDiv0Error:
                    return "#DIV/0!";
                case VSGetStatus.CellValueError:
                    return "#VALUE!";
                case VSGetStatus.CellRefError:
                    return "#REF!";
                case VSGetStatus.CellNameError:
                    return "#NAME?";
                case VSGetStatus.CellNumError:
                    return "#NUM!";
                case VSGetStatus.CellNaError:
                    return "#N/A";
                case VSGetStatus.CellGettingDataError:
                    return "#GETTING_DATA";
                case VSGetStatus.CellSpillError:
                    return "#SPILL!";
                case VSGetStatus.CellConnectError:
                    return "#CONNECT!";
                case VSGetStatus.CellBlockedError:
                    return "#BLOCKED!";
                case VSGetStatus.CellUnknownError:
                    return "#UNKNOWN!";
                case VSGetStatus.CellFieldError:
                    return "#FIELD!";
                case VSGetStatus.CellCalcError:
                    return "#CALC!";
                case VSGetStatus.CellCodeError:
                    return "#CODE!";
                case VSGetStatus.CellInvalidError:
                    return "#INVALID!";
                case VSGetStatus.CellMemoryError:
                    return "#MEMORY!";

                // Every status without its own case above ends here, so a new VSGetStatus member
                // prints "---" until a case is added for it.
                default:
                    return "---";
            }
        }
    }
}
