/*
 * A named colour whose red, green and blue channels are each optional, with null meaning the
 * channel is not given.
 */
namespace NorvoDex.Core.Dto.ProjectSettingDto;

public sealed class PortColorInfo
{
    public string Name { get; set; } = string.Empty;

    public byte? Red { get; set; }

    public byte? Green { get; set; }

    public byte? Blue { get; set; }
}
