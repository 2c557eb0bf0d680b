namespace CoreToolKit.Com.Local;

/// <summary>
/// Describes a local command request.
/// </summary>
public sealed class LocalCommandRequest
{
    /// <summary>
    /// Gets or sets the command name.
    /// </summary>
    public string Command
    {
        get; set;
    } = "";

    /// <summary>
    /// Gets or sets the JSON payload for the command.
    /// </summary>
    public string Payload
    {
        // Defaults to an empty JSON object, so a request without a payload still carries valid
        // JSON.
        get; set;
    } = "{}";
}

/// <summary>
/// Returns the result of a local command.
/// </summary>
public sealed class LocalCommandResponse
{
    /// <summary>
    /// Gets or sets a value indicating whether the command completed successfully.
    /// </summary>
    public bool Success
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the JSON response payload returned by the target.
    /// </summary>
    public string Payload
    {
        get; set;
    } = "{}";

    /// <summary>
    /// Gets or sets the symbolic error code when the command fails.
    /// </summary>
    public string ErrorCode
    {
        // Empty unless the command failed. Success defaults to false.
        get; set;
    } = "";
}
