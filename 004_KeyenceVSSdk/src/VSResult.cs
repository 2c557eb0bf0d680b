/*
 * Reads values and images for one inspection result, identified by a revision number, from a
 * VisionDomain. A revision of -1 marks a result with no execution behind it, and reads on such a
 * result return NotExecuted without contacting the device. Value reads convert the device's reply
 * to the requested type. Image reads return bitmap bytes only on success and map communication and
 * response codes to VSGetStatus.
 */
namespace Keyence.VSSdk;

using System;
using System.Globalization;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Framework;
using Keyence.VSSdk.Infrastructure;

/// <summary>
/// Inspection result value set.
/// </summary>
public class VSResult
{
    private readonly Comm.Domain.VisionDomain? _visionDomain;
    private readonly long _revisionNumber;

    internal VSResult(Comm.Domain.VisionDomain? visionDomain, long revisionNumber)
    {
        _visionDomain = visionDomain;
        _revisionNumber = revisionNumber;
    }

    public bool IsValid => _revisionNumber != -1;

    public VSMnemonicValue<T> GetValue<T>(VSMnemonic mnemonic)
    {
        if (!IsValid) return new VSMnemonicValue<T>(VSGetStatus.NotExecuted, default!);

        var (commStatus, status, value) = _visionDomain!.GetValue(mnemonic.Value, _revisionNumber);

        // Forbidden is checked before the mnemonic status, so a denied read reports NotPermit
        // whatever status accompanies it.
        if (commStatus == CommResponseCode.Forbidden)
            return new VSMnemonicValue<T>(VSGetStatus.NotPermit, default!);

        var getStatus = ((MnemonicStatus)status).ToGetStatus();
        if (getStatus != VSGetStatus.Success) return new VSMnemonicValue<T>(getStatus, default!);

        // A success status without a value is reported as Failed rather than converted.
        if (value == null) return new VSMnemonicValue<T>(VSGetStatus.Failed, default!);

        try
        {
            // The invariant culture makes conversion independent of the machine's locale; for
            // example, if the value is the string "1.5" and T is double, the result is 1.5
            // everywhere.
            var converted = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return new VSMnemonicValue<T>(VSGetStatus.Success, converted);
        }
        catch
        {
            // Any conversion failure, such as a non-numeric text requested as int, becomes
            // TypeError instead of an exception.
            return new VSMnemonicValue<T>(VSGetStatus.TypeError, default!);
        }
    }

    public VSMnemonicImage GetImage(VSMnemonic mnemonic, VSImageResolution resolution = VSImageResolution.Full)
    {
        if (!IsValid) return new VSMnemonicImage(VSGetStatus.NotExecuted, null);

        var (commStatus, responseStatus, imageBytes) = _visionDomain!.GetImageAsBitmap(
            mnemonic.Value, _revisionNumber, ToResolutionString(resolution));

        VSGetStatus status = ToImageGetStatus(commStatus, responseStatus);
        // Bytes are discarded unless the status is Success, so callers get null data on any
        // failure.
        return new VSMnemonicImage(status, status == VSGetStatus.Success ? imageBytes : null);
    }

    private static VSGetStatus ToImageGetStatus(CommStatus commStatus, CommResponseCode responseStatus)
    {
        switch (commStatus)
        {
            case CommStatus.Success:
                return VSGetStatus.Success;
            case CommStatus.InvalidParam:
            case CommStatus.NotFound:
                return VSGetStatus.ParseError;
            // Fail alone is ambiguous, so the response code picks NotPermit or NanValue, and
            // otherwise NotExecuted.
            case CommStatus.Fail:
                // Fail case requires responseStatus to determine precise error type.
                if (responseStatus == CommResponseCode.Forbidden) return VSGetStatus.NotPermit;
                if (responseStatus == CommResponseCode.NotAcceptable) return VSGetStatus.NanValue;
                return VSGetStatus.NotExecuted;
            default:
                return VSGetStatus.Failed;
        }
    }

    /// <summary>
    /// Full and any unlisted resolution both request "RATIO_1_1".
    /// </summary>
    private static string ToResolutionString(VSImageResolution resolution) => resolution switch
    {
        VSImageResolution.Half => "RATIO_1_2",
        VSImageResolution.Quarter => "RATIO_1_4",
        VSImageResolution.Eighth => "RATIO_1_8",
        VSImageResolution.Sixteenth => "RATIO_1_16",
        _ => "RATIO_1_1"
    };
}
