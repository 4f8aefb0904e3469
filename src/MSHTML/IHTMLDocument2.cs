/*
 * Embedded COM interop view of an HTML document, reached late-bound through IDispatch, that
 * exposes only the document title as a read-write string.
 */
namespace MSHTML
{
    using System;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2 : IHTMLDocument
    {
        /// <summary>
        /// Both accessors share one dispatch ID and marshal the string as a BSTR.
        /// </summary>
        string title { [DispId(0x3f4)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x3f4)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
