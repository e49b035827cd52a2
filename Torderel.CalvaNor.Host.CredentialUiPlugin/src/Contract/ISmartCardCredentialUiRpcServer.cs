/*
 * JSON-RPC contract for a smart card credential dialog: Begin starts an action, Retry reports an
 * error to it, and End closes it.
 */
using System.Reflection;

using Torderel.CalvaNor.CredentialUi.Contract;

namespace Torderel.CalvaNor.Host.CredentialUiPlugin.Contract;

/// <summary>
/// JSON-RPC interface that serves SmardCardCredentialUi functionality.
/// </summary>
[Obfuscation(Exclude = true)]
public interface ISmartCardCredentialUiRpcServer : IDisposable
{
    Task<object> Begin(SmartCardAction action, SmartCardActionArgs? args = default);
    Task<object> Retry(SmartCardError error);
    int End();
}
