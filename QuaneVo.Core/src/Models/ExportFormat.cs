/*
 * Lists export file formats, WAV or FLAC, with WAV as the default.
 */
namespace QuaneVo.Core.Models;

public enum ExportFormat
{
    Wav,
    Flac,
}
