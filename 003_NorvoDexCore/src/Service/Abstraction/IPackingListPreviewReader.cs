/*
 * Reads a packing list file into preview data, a success flag and a message.
 */
using NorvoDex.Core.Dto.CargoDto;

namespace NorvoDex.Core.Service.Abstraction;

public interface IPackingListPreviewReader
{
    (bool Success, PackingListPreviewData PackingListPreview, string Message) ReadFile(string filePath);
}
