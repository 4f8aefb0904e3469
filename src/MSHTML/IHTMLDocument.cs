namespace MSHTML
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// COM interop declaration of the base document interface that IHTMLDocument2 extends; no
    /// member of it is called.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("626FC520-A41E-11CF-A731-00A0C9082637"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument
    {
    }
}
