/*
 * Empty request to open the configured folder in the shell.
 */
namespace VELNORA.Desktop.Messaging
{
    public class OpenMagicFolderInExplorer
    {
    }
}
