/*
 * Looks up, through the Windows shell association API, the executable registered to open a
 * document type such as an extension. GetAssociation calls AssocQueryString twice: first without a
 * buffer to learn the needed length in characters, then with a buffer of that size to receive the
 * path. A reported length of zero gives an empty string.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VELNORA.Desktop.Operations
{
    public class FileAssociation
    {
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint AssocQueryString(AssocF flags, AssocStr str,
                                     string pszAssoc, string pszExtra,
                                     [Out] StringBuilder pszOut, [In, Out] ref uint pcchOut);
 
        public string GetAssociation(string doctype)
        {
            uint pcchOut = 0;

            AssocQueryString(AssocF.Verify, AssocStr.Executable, doctype ,null, null, ref pcchOut);
            if (pcchOut == 0)
            {
                return String.Empty;
            }
 
            var pszOutBuilder = new StringBuilder((int)pcchOut);
            AssocQueryString(AssocF.Verify, AssocStr.Executable, doctype ,
                             null, pszOutBuilder, ref pcchOut);
 
            return pszOutBuilder.ToString();
        }
    }
}
