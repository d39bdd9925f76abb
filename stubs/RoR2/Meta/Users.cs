// Stand-in for the game's users (the game can't be had here): the user profile with its unlocks, achievements
// and loadout, local users (one per player at this machine) and network users (one per player in the game).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class UserProfile
    {
        public string name = "Player";
        public uint coins;
        public Loadout loadout = new Loadout();
        private readonly List<string> achievementsList = new List<string>();
        private readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        public static event Action<UserProfile, UnlockableDef> onUnlockableGranted;

        public bool HasUnlockable(UnlockableDef unlockableDef) => !unlockableDef || unlockables.Contains(unlockableDef);

        public bool HasUnlockable(string unlockableName) => HasUnlockable(UnlockableCatalog.GetUnlockableDef(unlockableName));

        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (HasUnlockable(unlockableDef)) return;
            unlockables.Add(unlockableDef);
            StandIn.Report.Add("unlock", $"{name}: {unlockableDef.cachedName}");
            onUnlockableGranted?.Invoke(this, unlockableDef);
        }

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);

        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (HasAchievement(achievementName)) return;
            achievementsList.Add(achievementName);
            StandIn.Report.Add("achievement", $"{name}: {achievementName}");
            AchievementDef def = AchievementManager.GetAchievementDef(achievementName);
            if (def == null) return;
            UnlockableDef reward = UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier);
            if (reward) GrantUnlockable(reward);
            coins += def.lunarCoinReward;
            AchievementManager.OnAchievementsChanged(this);
        }
    }

    public class LocalUser
    {
        public int id;
        public Player inputPlayer;
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public MPEventSystem eventSystem;
        public PlayerCharacterMasterController cachedMasterController { get; private set; }
        public CharacterMaster cachedMaster { get; private set; }
        public CharacterBody cachedBody { get; private set; }

        public event Action onMasterChanged;
        public event Action onBodyChanged;

        // The game follows its network user's master and body through events; here it is checked every frame.
        public void RebuildControlChain()
        {
            CharacterMaster master = currentNetworkUser ? currentNetworkUser.master : null;
            CharacterBody body = master ? master.GetBody() : null;
            if (!ReferenceEquals(master, cachedMaster))
            {
                cachedMaster = master;
                cachedMasterController = master ? master.GetComponent<PlayerCharacterMasterController>() : null;
                onMasterChanged?.Invoke();
            }
            if (!ReferenceEquals(body, cachedBody))
            {
                cachedBody = body;
                onBodyChanged?.Invoke();
            }
        }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        public static event Action<LocalUser> onUserSignIn;
        public static event Action<LocalUser> onUserSignOut;
        public static event Action onLocalUsersUpdated;

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        public static int AddUser(Player inputPlayer, UserProfile userProfile)
        {
            LocalUser user = new LocalUser { id = localUsersList.Count, inputPlayer = inputPlayer, userProfile = userProfile };
            localUsersList.Add(user);
            onUserSignIn?.Invoke(user);
            onLocalUsersUpdated?.Invoke();
            return user.id;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();

        public LocalUser localUser;
        public GameObject masterObject;
        public string userName = "Player";

        /// <summary>
        /// Hides the UNet property, which is true only for the player object this client has
        /// authority over; here it means only that a local user has been assigned.
        /// </summary>
        public new bool isLocalPlayer => localUser != null;
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        private void OnEnable() => instancesList.Add(this);

        private void Start()
        {
            if (localUser == null) return;
            localUser.currentNetworkUser = this;
            AchievementManager.GetUserAchievementManager(localUser)?.SyncServerTracking();
        }

        private void OnDisable() => instancesList.Remove(this);
    }
}
