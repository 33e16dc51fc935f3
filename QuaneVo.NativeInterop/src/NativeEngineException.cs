/*
 * Exception raised for failures in the native engine or in its replies.
 */
namespace QuaneVo.NativeInterop;

/// <summary>Erreur remontée par le moteur DSP natif.</summary>
public sealed class NativeEngineException : System.Exception
{
    public NativeEngineException(string message) : base(message)
    {
    }
}
