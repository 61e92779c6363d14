/*
 * Connection settings: a settable name, read-only details and type name, and a direction.
 */
using Newtonsoft.Json;
using DravaZo.Functions.Receivers;
using DravaZo.Functions.Senders;
using DravaZo.Functions;

namespace DravaZo
{
    /// <summary>
    /// Whether a connection sends or receives; Send is the zero value and default.
    /// </summary>
    public enum ConnectionDirection
    {
        Send, Receive
    }

    public interface IConnectionSetting
    {
        string Name { get; set; }
        string Details { get; }
        string ConnectionTypeName { get; }
        ConnectionDirection ConnectionDirection { get; set; }
    }
}
