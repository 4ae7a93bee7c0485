using System.Collections.Generic;

using Zalnomex.API.Client.DTO;

namespace Zalnomex.VAF
{
    /// <summary>
    /// Service for storing information to be used by Node-Red
    /// </summary>
    public interface IStorageManager
    {
        /// <summary>
        /// Gets or sets the users stored in NVS space
        /// </summary>
        List<User> Users { get; set; }

        /// <summary>
        /// Gets or sets the groups stored in NVS space
        /// </summary>
        List<Group> Groups {get; set; }

        /// <summary>
        /// (Re)sets the languages stored in NVS space
        /// </summary>
        List<LanguageDTO> Languages { get; set; }

        /// <summary>
        /// (Re)sets the Hubs stored in NVS space
        /// </summary>
        List<Hub> Hubs { get; set; }

        /// <summary>
        /// Adds an error to be saved for presentation in Node-Red
        /// </summary>
        /// <param name="taskError"></param>
        bool AddErrorInNvs(TaskError taskError);

        /// <summary>
        /// Store the Zalnomex unique account ID in the session
        /// </summary>
        /// <param name="newHub">New hub</param>
        bool StoreInNvs(Hub newHub);

        /// <summary>
        /// Gets or set the task errors stored in NVS space.
        /// </summary>
        List<TaskError> TaskErrors { get; set; }

        /// <summary>
        /// Gets or sets if the sync is ongoing.
        /// </summary>
        bool SyncOngoing { get; set; }
    }
}
