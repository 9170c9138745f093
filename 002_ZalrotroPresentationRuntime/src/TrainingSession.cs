/*
 * Moves the player between the frontend scene and the practice arena, and decides where to route
 * them on their return. Enter tears down any lobby connection, records the chosen class and sex,
 * and loads the arena with practice flags set. Leave marks the return and loads the frontend
 * scene. Decide then turns the static flags left by these calls into a ReturnAction.
 */
using System;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime
{
    public static class TrainingSession
    {
        public static bool FromLobby { get; set; }
        public static bool Returning { get; set; }
        public static bool ReconnectPending { get; set; }

        /// <summary>
        /// From the lobby, the transport is read first, the frontend session is ended, and then
        /// that transport is disposed; a null transport is skipped. All static flags are written
        /// before LoadScene is called.
        /// </summary>
        public static void Enter(string classId, CharacterSex sex, bool fromLobby)
        {
            if (fromLobby)
            {
                LiteNetLibClientTransport lobbyTransport = FrontendSession.Transport;
                FrontendSession.End();
                lobbyTransport?.Dispose();
            }
            FromLobby = fromLobby;
            Returning = false;
            ReconnectPending = false;
            SimulationRunner.PracticeClassId = classId;
            SimulationRunner.PracticeSex = sex;
            SettingsFile settings = LocalProfile.Settings;
            // Only ids present in RoomScreenModel.ClassOrder become the last played class. The sex
            // is remembered and the settings are saved for any id.
            if (Array.IndexOf(RoomScreenModel.ClassOrder, classId) >= 0) settings.lastPlayedClassId = classId;
            settings.RememberSex(classId, sex);
            LocalProfile.SaveSettings();
            ArenaSelection.Current = ArenaId.WardensCross;
            SimulationRunner.StartPractice = true;
            SceneManager.LoadScene(ArenaSelection.ScenePath(ArenaId.WardensCross));
        }

        public static void Leave()
        {
            Returning = true;
            LaunchRouting.ReturnedToFrontend = true;
            SceneManager.LoadScene("Assets/Scenes/Frontend.unity");
        }

        /// Pure routing decision for the frontend re-entry.
        /// fromLobby + updateLocked → Title, NOT Reconnect: an automatic reconnect would be an
        /// un-justifiable join that circumvents the required-update lock server-side.
        public static ReturnAction Decide(bool returning, bool fromLobby, bool canUseTitleActions,
                                          bool updateLocked = false)
        {
            // For example, returning from the lobby with title actions unusable and no update lock
            // yields None. With the lock, the same call yields Title.
            if (!returning) return ReturnAction.None;
            if (!fromLobby || updateLocked) return ReturnAction.Title;
            return canUseTitleActions ? ReturnAction.Reconnect : ReturnAction.None;
        }
    }
}
