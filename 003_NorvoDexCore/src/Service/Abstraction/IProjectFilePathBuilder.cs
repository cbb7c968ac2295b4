/*
 * Builds a project file path from root folder, job id, vessel type, project, date and planner.
 */
namespace NorvoDex.Core.Service.Abstraction;

public interface IProjectFilePathBuilder
{
    string BuildPath(
        string rootDirectory,
        string jobId,
        string vesselType,
        string projectName,
        DateTime creationDate,
        string planner
    );
}
