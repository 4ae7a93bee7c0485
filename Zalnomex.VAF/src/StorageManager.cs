/*
 * Persists hub, user, group, task error and language lists, plus a sync flag, in the vault's
 * shared settings, using the VaultApplication type's full name as namespace and one string key per
 * value. Each getter reads and each setter writes the stored value on every access, with no
 * caching, so every StorageManager on the same vault sees the same data. The two Nvs methods
 * append one item by reading the list, adding to it and writing it back.
 */
using Zalnomex.API.Client.DTO;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using System.Collections.Generic;

namespace Zalnomex.VAF
{
    public class StorageManager: IStorageManager
    {
        private readonly Vault PermanentVault;

        public StorageManager(Vault vault)
        {
            this.PermanentVault = vault;
        }

        /// <summary>
        /// A list returned by the getter is not linked to storage: adding to it changes nothing
        /// until it is assigned back through the setter.
        /// </summary>
        public List<Hub> Hubs
        {
            get
            {
                return SharedSettingsHelper.Get<List<Hub>>(PermanentVault, typeof(VaultApplication).FullName, "Hubs");
            }
            set
            {
                SharedSettingsHelper.Set<List<Hub>>(PermanentVault, typeof(VaultApplication).FullName, "Hubs", value);
            }
        }

        public List<User> Users
        {
            get
            {
                return SharedSettingsHelper.Get<List<User>>(PermanentVault, typeof(VaultApplication).FullName, "Users");
            }
            set
            {
                SharedSettingsHelper.Set<List<User>>(PermanentVault, typeof(VaultApplication).FullName, "Users", value);
            }
        }

        public List<Group> Groups
        {
            get
            {
                return SharedSettingsHelper.Get<List<Group>>(PermanentVault, typeof(VaultApplication).FullName, "Groups");
            }
            set
            {
                SharedSettingsHelper.Set<List<Group>>(PermanentVault, typeof(VaultApplication).FullName, "Groups", value);
            }
        }

        public List<TaskError> TaskErrors
        {
            get
            {
                return SharedSettingsHelper.Get<List<TaskError>>(PermanentVault, typeof(VaultApplication).FullName, "TaskErrors");
            }
            set
            {
                SharedSettingsHelper.Set<List<TaskError>>(PermanentVault, typeof(VaultApplication).FullName, "TaskErrors", value);
            }
        }

        public List<LanguageDTO> Languages
        {
            get
            {
                return SharedSettingsHelper.Get<List<LanguageDTO>>(PermanentVault, typeof(VaultApplication).FullName, "Languages");
            }
            set
            {
                SharedSettingsHelper.Set<List<LanguageDTO>>(PermanentVault, typeof(VaultApplication).FullName, "Languages", value);
            }
        }

        /// <summary>
        /// Read and written like the lists, so a value that is set is visible to the next get from
        /// any instance on the same vault.
        /// </summary>
        public bool SyncOngoing
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(PermanentVault, typeof(VaultApplication).FullName, "SyncOngoing");
            }
            set
            {
                SharedSettingsHelper.Set<bool>(PermanentVault, typeof(VaultApplication).FullName, "SyncOngoing", value);
            }
        }

        /// <summary>
        /// Read-modify-write of the whole list, so a concurrent call can overwrite this addition.
        /// A list that was never stored starts empty. Always returns true.
        /// </summary>
        public bool StoreInNvs(Hub newHub)
        {
            List<Hub> currentHubs = Hubs ?? new List<Hub>();
            currentHubs.Add(newHub);
            Hubs = currentHubs;
            return true;
        }

        /// <summary>
        /// Appends without checking whether an equal error is already stored, so the list grows by
        /// one on every call and is not trimmed here; always returns true.
        /// </summary>
        public bool AddErrorInNvs(TaskError taskError)
        {
            List<TaskError> currentErrors = TaskErrors ?? new List<TaskError>();
            currentErrors.Add(taskError);
            TaskErrors = currentErrors;
            return true;
        }
    }
}
