/*
 * Lists the output sample formats: 16-bit PCM, 24-bit PCM and 32-bit float.
 */
namespace QuaneVo.Core.Models;

public enum BitDepth
{
    Pcm16,
    Pcm24,
    Float32,
}
