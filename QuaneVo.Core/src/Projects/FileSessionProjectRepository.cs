/*
 * Exposes SessionProjectStore's static JSON save and load through ISessionProjectRepository,
 * adding no behavior of its own.
 */
using QuaneVo.Core.Abstractions;

namespace QuaneVo.Core.Projects;

public sealed class FileSessionProjectRepository : ISessionProjectRepository
{
    public void Save(string filePath, SessionProjectDocument document) => SessionProjectStore.Save(filePath, document);
    public SessionProjectDocument Load(string filePath) => SessionProjectStore.Load(filePath);
}
