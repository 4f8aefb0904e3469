/*
 * Empty request to show or bring forward the history window.
 */
namespace VELNORA.Desktop.Messaging 
{
    public class ShowHistoryCommand 
    {

    }
}
