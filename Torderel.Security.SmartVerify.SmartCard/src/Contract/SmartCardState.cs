namespace Torderel.Security.SmartVerify.SmartCard.Contract;

/// <summary>
/// Represents the state of a smart card.
/// </summary>
public enum SmartCardState
{
    /// <summary>
    /// Unknown state indicating an unrecognized smart card state.
    /// </summary>
    StateUnknown,

    /// <summary>
    /// Indicates that the smart card is inserted.
    /// </summary>
    Inserted,

    /// <summary>
    /// Indicates that the smart card is removed.
    /// </summary>
    Removed,

    /// <summary>
    /// Indicates that a message was lost. See GSI documentation for how to handle this state
    /// </summary>
    Changed,

    /// <summary>
    /// Indicates CalvaNor is terminated!. You need to reinitialize CalvaNor.
    /// </summary>
    Terminated
}
