/*
 * Optional settings for one smart card action, with every field defaulting to null.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace Torderel.CalvaNor.CredentialUi.Contract
{
    /// <summary>
    /// As a record struct it compares by value, but the array and list fields compare by reference.
    /// </summary>
    public readonly record struct SmartCardActionArgs(
        string? Locale = null,
        uint? PinEncodingCodePage = null,
        uint? RemainingAttempts = null,
        string? ApplicationName = null,
        bool? WhiteLabeled = null,
        string[]? WaitForActions = null,
        List<ApplicationInfo>? ApplicationInfo = null,
        SmartCardOperation? SmartcardOperation = null,
        bool? Cancelable = null,
        nint? Parent = null);
}
