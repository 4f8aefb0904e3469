/*
 * Reads and writes the mail client's stores, folders and contacts through late-bound automation,
 * creating the application object on first use and reusing it. Every public call that touches the
 * application holds syncRoot, including the tree walk that GetAccountsTreeAsync runs on a pool
 * thread. Folder paths from the tree are resolved back to folder objects by FindFolder. Contacts
 * are matched by a key that SaveContact stamps into a user property, falling back to EntryID for
 * contacts it did not create.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using VELNORA.Model;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// Reaches Outlook through its automation interface, late-bound (no interop assembly): its
    /// stores and folders, the default contacts folder, and the contacts the sync reads and
    /// writes. A contact's sync key is the key it came from the service with (kept in a user
    /// property), else its EntryID.
    /// </summary>
    public class OutlookConnector : IOutlookConnector
    {
        private const string ProgId = "Outlook.Application";
        private const int OlFolderContacts = 10;
        private const int OlContactItem = 2;
        private const int OlContactClass = 40;
        private const int OlText = 1;
        private const string SyncKeyProperty = "VELNORASyncKey";

        /// <summary>
        /// The contact properties the sync carries.
        /// </summary>
        private static readonly string[] ContactFields =
        {
            "Title", "FirstName", "MiddleName", "LastName", "Suffix", "CompanyName", "Department", "JobTitle",
            "Email1Address", "Email2Address", "Email3Address", "BusinessTelephoneNumber", "HomeTelephoneNumber",
            "MobileTelephoneNumber", "BusinessFaxNumber", "BusinessAddress", "HomeAddress", "OtherAddress", "WebPage", "Body"
        };

        /// <summary>
        /// Guards the cached application and every automation call made through it; every caller of
        /// GetNamespace holds it.
        /// </summary>
        private readonly object syncRoot = new object();
        private dynamic application;

        public bool IsOutlookInstalled
        {
            // True when the ProgID resolves to a registered type; the application itself is not
            // started by this check.
            get { return OutlookType != null; }
        }

        /// <summary>
        /// Installed, and its profile has at least one store.
        /// </summary>
        public bool IsOutlookConfigured
        {
            get
            {
                if (!this.IsOutlookInstalled)
                {
                    return false;
                }

                // Reaching the store count starts and caches the application on first use; any
                // failure on the way reads as not configured rather than throwing.
                try
                {
                    lock (this.syncRoot)
                    {
                        return (int)this.GetNamespace().Stores.Count > 0;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The folder path of the default contacts folder, "" when there is none.
        /// </summary>
        public string GetDefaultContactFolder()
        {
            try
            {
                lock (this.syncRoot)
                {
                    // Any failure, including the application not being installed, gives "" instead
                    // of an exception.
                    return (string)this.GetNamespace().GetDefaultFolder(OlFolderContacts).FolderPath;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The stores and their folder trees. With OnlyFolders, only the contact folders and the
        /// folders leading to them.
        /// </summary>
        public Task<IEnumerable<OutlookStore>> GetAccountsTreeAsync(OutlookFilterBehavior filter)
        {
            return Task.Run(() =>
            {
                var stores = new List<OutlookStore>();
                // The whole walk runs under the lock on the pool thread, so other connector calls
                // wait until the tree is built.
                lock (this.syncRoot)
                {
                    foreach (dynamic store in this.GetNamespace().Stores)
                    {
                        var outlookStore = new OutlookStore((string)store.DisplayName);
                        // Only the root's children become the store's top-level folders; the root
                        // itself is not listed.
                        AddFolders(store.GetRootFolder(), outlookStore.Folders, filter);
                        stores.Add(outlookStore);
                    }
                }

                return (IEnumerable<OutlookStore>)stores;
            });
        }

        public IEnumerable<OutlookContact> GetContacts(string folderPath, bool includeSubfolders)
        {
            var contacts = new List<OutlookContact>();
            lock (this.syncRoot)
            {
                CollectContacts(this.FindFolder(folderPath), includeSubfolders, contacts);
            }

            return contacts;
        }

        public void SaveContact(string folderPath, OutlookContact contact)
        {
            lock (this.syncRoot)
            {
                var folder = this.FindFolder(folderPath);
                // The lookup also searches subfolders, so an existing contact is updated where it
                // lies rather than duplicated in folderPath.
                var item = FindContact(folder, contact.Key);
                if (item == null)
                {
                    // A new item is created in folderPath itself and stamped with the contact's
                    // key, so later lookups find it by that key instead of by its EntryID.
                    item = folder.Items.Add(OlContactItem);
                    item.UserProperties.Add(SyncKeyProperty, OlText).Value = contact.Key;
                }

                foreach (var field in ContactFields)
                {
                    string value;
                    // Every field in ContactFields is written; a field missing from contact.Fields
                    // becomes "", which clears any value the item had.
                    contact.Fields.TryGetValue(field, out value);
                    SetProperty(item, field, value ?? "");
                }

                item.Save();
            }
        }

        public void DeleteContact(string folderPath, string key)
        {
            lock (this.syncRoot)
            {
                var item = FindContact(this.FindFolder(folderPath), key);
                // An unknown key is ignored, so a second delete of the same key does nothing.
                if (item != null)
                {
                    item.Delete();
                }
            }
        }

        private static Type OutlookType
        {
            get
            {
                try
                {
                    // A ProgID that is not registered yields null here, the same result as a
                    // failed lookup.
                    return Type.GetTypeFromProgID(ProgId);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private dynamic GetNamespace()
        {
            // The first call creates the application; later calls reuse it and only ask again for
            // the MAPI namespace.
            if (this.application == null)
            {
                var type = OutlookType;
                if (type == null)
                {
                    throw new InvalidOperationException("Outlook is not installed.");
                }

                this.application = Activator.CreateInstance(type);
            }

            return this.application.GetNamespace("MAPI");
        }

        /// <summary>
        /// The folder of a FolderPath such as <c>\\Store\Contacts\Friends</c>.
        /// </summary>
        private dynamic FindFolder(string folderPath)
        {
            // For "\\Store\Contacts\Friends", the leading backslashes are dropped and the names
            // become Store, Contacts and Friends. Store is looked up among the namespace's top
            // folders, and each further name among the previous folder's children.
            var names = folderPath.TrimStart('\\').Split('\\');
            dynamic folder = this.GetNamespace().Folders[names[0]];
            for (var i = 1; i < names.Length; i++)
            {
                folder = folder.Folders[names[i]];
            }

            return folder;
        }

        private static void AddFolders(dynamic parent, IList<OutlookFolder> folders, OutlookFilterBehavior filter)
        {
            foreach (dynamic child in parent.Folders)
            {
                var folder = new OutlookFolder((string)child.Name, (string)child.FolderPath);
                // Children are built first, so folder.Folders.Count counts only the children that
                // survived the filter.
                AddFolders(child, folder.Folders, filter);
                // A folder is kept when not filtering, when its DefaultItemType equals
                // OlContactItem, or when at least one child was kept; with OnlyFolders, a folder
                // of another type therefore stays only as a path to a kept folder.
                if (filter != OutlookFilterBehavior.OnlyFolders || (int)child.DefaultItemType == OlContactItem || folder.Folders.Count > 0)
                {
                    folders.Add(folder);
                }
            }
        }

        private static void CollectContacts(dynamic folder, bool includeSubfolders, List<OutlookContact> contacts)
        {
            foreach (dynamic item in folder.Items)
            {
                // Folders can hold other kinds of items; those are passed over here and in
                // FindContact.
                if ((int)item.Class != OlContactClass)
                {
                    continue;
                }

                var fields = new Dictionary<string, string>();
                foreach (var field in ContactFields)
                {
                    // Properties are read by name at run time; null or empty values are left out,
                    // so Fields holds only set values.
                    var value = GetProperty(item, field) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        fields[field] = value;
                    }
                }

                contacts.Add(new OutlookContact(KeyOf(item), (string)item.FullName, fields));
            }

            if (includeSubfolders)
            {
                foreach (dynamic child in folder.Folders)
                {
                    // Deeper levels always recurse with true, since this branch is reached only
                    // when the top call asked for subfolders.
                    CollectContacts(child, true, contacts);
                }
            }
        }

        private static dynamic FindContact(dynamic folder, string key)
        {
            // The search is depth first: the folder's own items are checked before any subfolder,
            // and the first match wins; null comes back when nothing matches.
            foreach (dynamic item in folder.Items)
            {
                if ((int)item.Class == OlContactClass && KeyOf(item) == key)
                {
                    return item;
                }
            }

            foreach (dynamic child in folder.Folders)
            {
                var item = FindContact(child, key);
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }

        private static string KeyOf(dynamic item)
        {
            // Find gives null when the item has no such user property, which sends the key to
            // EntryID.
            var property = item.UserProperties.Find(SyncKeyProperty);
            return property != null ? (string)property.Value : (string)item.EntryID;
        }

        private static object GetProperty(object target, string name)
        {
            // Resolves the property by name on the item's runtime type, which is how ContactFields
            // entries are read and written without a typed interface.
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }
    }
}
