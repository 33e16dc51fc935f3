/*
 * Lists EQ band shapes, from shelves and bells to pass and notch filters.
 */
namespace QuaneVo.Core.Models;

public enum EqFilterType
{
    LowShelf,
    Bell,
    HighShelf,
    HighPass,
    LowPass,
    TiltShelf,
    Notch,
}
