/*
 * Keys of project settings; every stored value carries the "Custom_" prefix.
 */
namespace NorvoDex.Core.Constants;

public static class ProjectSettingKeys
{
    public const string CargoLabelFields = "Custom_CargoLabelFields";
    /// <summary>
    /// The stored key is "Custom_Planner", not a text built from the member name.
    /// </summary>
    public const string UserName = "Custom_Planner";
    public const string JobId = "Custom_JobId";
    public const string Project = "Custom_Project";
    public const string Remarks = "Custom_Remarks";
    public const string PlanName = "Custom_PlanName";
    public const string Status = "Custom_Status";
    public const string Revision = "Custom_Revision"; //alphabet counter e.g. A, B, C, ...
}
