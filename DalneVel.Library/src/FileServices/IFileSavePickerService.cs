/*
 * Contract for asking for a file path to save to or open, with a nullable result.
 */
namespace DalneVel.Library.Service.FileServices;

public interface IFileSavePickerService
{
    Task<string?> PickSaveFileAsync(string modelExtension);

    Task<string?> PickOpenFileAsync(string modelExtension);
}
