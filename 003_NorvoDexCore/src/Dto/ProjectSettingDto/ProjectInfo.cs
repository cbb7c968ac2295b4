/*
 * Text fields describing a project and its plan; each starts as an empty string rather than null.
 */
namespace NorvoDex.Core.Dto.ProjectSettingDto;

public sealed class ProjectInfo
{
    public string Project { get; set; } = string.Empty;

    public string Remarks { get; set; } = string.Empty;

    public string PlanName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string Revision { get; set; } = string.Empty;
}
