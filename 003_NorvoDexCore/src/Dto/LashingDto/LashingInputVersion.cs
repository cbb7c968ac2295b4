/*
 * A named, timestamped snapshot of a lashing report input.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingInputVersion
{
    /// <summary>
    /// Each new instance gets a fresh random Id unless one is assigned afterwards.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public DateTime ModifiedAt { get; set; }

    public LashingReportInput Input { get; set; } = new();
}
