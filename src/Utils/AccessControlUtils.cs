/*
 * Locks down one folder's access list. It makes the built-in Administrators group the owner,
 * replaces the rules with a full-control grant for that group, and cuts inheritance from the
 * parent; it can also mark the folder hidden. The caller's mode decides how much is rewritten. A
 * service run always rebuilds the rules, while a UI run rebuilds them only when the owner changed,
 * a rule names SYSTEM, or a rule grants less than full control. Both public methods report success
 * as a bool and log failures instead of throwing.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    internal class AccessControlUtils
    {
        /// <summary>
        /// The logger is named after FileSystemUtils, so these warnings show up under that name in
        /// the log output.
        /// </summary>
        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(FileSystemUtils));

        private readonly bool _callByService;
        private readonly IdentityReference _builtinAdministrators;
        private readonly IdentityReference _systemSID;
        private readonly string _path = string.Empty;

        public AccessControlUtils(string path, bool callByService)
        {
            _path = path;
            _callByService = callByService;
            // The groups are built from well-known SID types rather than account names, so the
            // comparisons below match whatever the system's display language is.
            _builtinAdministrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            _systemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        }

        public bool ApplyACLToFolder()
        {
            bool isACLApplied = false;
            bool isOwnerChanged = false;
            try
            {
                var directoryInfo = new DirectoryInfo(_path);
                directoryInfo.Refresh();
                // The folder's ACL is read as a FileSecurity through File.GetAccessControl, and
                // AddACLtoFolder writes it back the same way before it adds the directory-level
                // rule.
                FileSecurity fileSecurity = File.GetAccessControl(directoryInfo.FullName);
                // Both explicit and inherited rules are included, in SID form, so that they can be
                // compared with the SID fields.
                AuthorizationRuleCollection rules = fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                //Change owner if different from Administrators
                if (fileSecurity.GetOwner(typeof(SecurityIdentifier)) != _builtinAdministrators)
                {
                    // The UI branch reads this flag: once the owner has been changed, every
                    // existing rule is dropped.
                    isOwnerChanged = true;
                    fileSecurity.SetOwner(_builtinAdministrators);
                }
                if (_callByService)
                {
                    //If it's Service, remove all rules and re-write them
                    foreach (FileSystemAccessRule rule in rules)
                    {
                        // Every rule read above is removed, whether explicit or inherited, before
                        // the single Administrators grant is added back.
                        fileSecurity.RemoveAccessRule(rule);
                    }
                    AddACLtoFolder(fileSecurity, directoryInfo);
                }
                else
                {
                    //If it's UI, remove rules if folder-owner is changed, the rule is for SYSTEM or the rule is not full control
                    bool isRequired2ChangeRights = false;
                    foreach (FileSystemAccessRule rule in rules)
                    {
                        // Example: a rule giving Users read access is dropped, while a
                        // full-control rule for Administrators survives unless the owner was
                        // changed.
                        if ((isOwnerChanged) || (rule.IdentityReference == _systemSID) || (rule.FileSystemRights != FileSystemRights.FullControl))
                        {
                            isRequired2ChangeRights = true;
                            fileSecurity.RemoveAccessRule(rule);
                        }
                    }
                    // When no rule needed removing, nothing is written back to disk.
                    if (isRequired2ChangeRights)
                    {
                        AddACLtoFolder(fileSecurity, directoryInfo);
                    }
                }
                // This is reached only when every step above completed; any exception leaves the
                // result false.
                isACLApplied = true;
            }
            catch (System.IO.FileNotFoundException ioFEx)
            {
                LOG.Warn(string.Format("File not found at path '{0}'.\nException : '{1}'", _path, ioFEx));
            }
            catch (System.IO.DirectoryNotFoundException ioDEx)
            {
                LOG.Warn(string.Format("Folder not found at path '{0}'.\nException : {1}", _path, ioDEx));
            }
            catch(Exception ex)
            {
                LOG.Warn(string.Format("Error while Apply ACL on File/Folder.\nException : {0}", ex));
            }
            return isACLApplied;
        }

        private void AddACLtoFolder(FileSecurity fileACL, DirectoryInfo directoryInfo)
        {
            // This rule has no inheritance flags, so it covers the folder object itself.
            fileACL.AddAccessRule(new FileSystemAccessRule(_builtinAdministrators, FileSystemRights.FullControl, AccessControlType.Allow));
            // Protection on with inherited rules dropped, so only the rules set here apply and
            // later changes to the parent no longer flow down.
            fileACL.SetAccessRuleProtection(true, false);
            File.SetAccessControl(directoryInfo.FullName, fileACL);

            // The ACL is re-read after the first write, so the inheritable rule is added on top of
            // the ACL just saved.
            System.Security.AccessControl.DirectorySecurity dSec = directoryInfo.GetAccessControl();

            //Operation allowed on any files in that folder.
            dSec.AddAccessRule(new FileSystemAccessRule(_builtinAdministrators, FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,AccessControlType.Allow));

            // Saving this second ACL makes files and subfolders created inside the folder also
            // give Administrators full control.
            directoryInfo.SetAccessControl(dSec);
        }

        public bool HideFileandFolder()
        {
            bool isHiddenSuccess = false;
            try
            {
                DirectoryInfo di = new DirectoryInfo(_path);
                // The assignment replaces all other attribute flags with Hidden alone; for
                // example, a folder that was also ReadOnly loses that flag.
                di.Attributes = FileAttributes.Hidden;
                isHiddenSuccess = true;
            }
            catch (Exception ex)
            {
                LOG.Warn("Error while Hide File/Folder at path '" + ex.Message + "'");
            }
            return isHiddenSuccess;
        }
    }
}
