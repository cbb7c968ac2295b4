/*
 * Validates a layout print job; it returns no value.
 */
using NorvoDex.Core.Dto.LayoutPrintDto;

namespace NorvoDex.Core.Service.Abstraction;

public interface ILayoutPrintJobValidator
{
    void Validate(LayoutPrintJob layoutPrintJob);
}
