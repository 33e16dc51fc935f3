/*
 * Stores a session project document at a file path and reads one back from a path.
 */
using QuaneVo.Core.Projects;

namespace QuaneVo.Core.Abstractions;

public interface ISessionProjectRepository
{
    void Save(string filePath, SessionProjectDocument document);

    SessionProjectDocument Load(string filePath);
}
