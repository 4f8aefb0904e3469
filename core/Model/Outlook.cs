/*
 * Holds an Outlook store and its folders as a tree, where each folder can contain further folders.
 */
using System.Collections.Generic;

namespace VELNORA.Model
{
    /// <summary>
    /// An Outlook store (account) with its folder tree.
    /// </summary>
    public class OutlookStore
    {
        public OutlookStore(string name)
        {
            this.Name = name;
            // Created empty here and never replaced, so Folders is never null and callers fill it
            // in place.
            this.Folders = new List<OutlookFolder>();
        }

        public string Name { get; private set; }
        public IList<OutlookFolder> Folders { get; private set; }
    }

    public class OutlookFolder
    {
        public OutlookFolder(string name, string folderPath)
        {
            this.Name = name;
            this.FolderPath = folderPath;
            // Each folder starts with an empty child list that the tree builder fills.
            this.Folders = new List<OutlookFolder>();
        }

        public string Name { get; private set; }
        public string FolderPath { get; private set; }
        public IList<OutlookFolder> Folders { get; private set; }
    }
}
