/*
 * Typed form of every native JSON reply: Ok marks success, Data holds the payload and Error holds
 * the message.
 */
namespace QuaneVo.NativeInterop;

/// <summary>Enveloppe générique des réponses JSON envoyées par la DLL native.</summary>
/// <typeparam name="T">Type des données embarquées dans la réponse.</typeparam>
internal sealed class FfiEnvelope<T>
{
    public bool Ok { get; set; }

    public T? Data { get; set; }

    public string? Error { get; set; }
}
