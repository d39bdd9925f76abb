// Stand-in for the game's achievements (the game can't be had here): [RegisterAchievement] classes are found
// only in assemblies that carry [assembly: HG.Reflection.SearchableAttribute.OptIn], as the game does; each
// local user gets the ones its profile lacks installed; server trackers run on its network user; granting
// records the achievement in the profile, which unlocks its reward.
using System;
using System.Collections.Generic;
using HG.Reflection;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : SearchableAttribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public string nameToken;
        public string descriptionToken;
        public Type type;
        public Type serverTrackerType;
        public uint lunarCoinReward;
    }

    public static class AchievementManager
    {
        private static readonly List<AchievementDef> achievementDefs = new List<AchievementDef>();
        private static readonly Dictionary<LocalUser, UserAchievementManager> userManagers = new Dictionary<LocalUser, UserAchievementManager>();

        public static IEnumerable<AchievementDef> allAchievementDefs => achievementDefs;

        public static AchievementDef GetAchievementDef(string achievementIdentifier) => achievementDefs.Find(d => d.identifier == achievementIdentifier);

        public static UserAchievementManager GetUserAchievementManager(LocalUser user) =>
            user != null && userManagers.TryGetValue(user, out UserAchievementManager manager) ? manager : null;

        // Runs once the catalogs are filled: collects the defs, then installs them for every local user.
        public static void Init()
        {
            foreach (UserAchievementManager manager in userManagers.Values) manager.Dispose();
            userManagers.Clear();
            achievementDefs.Clear();
            foreach (SearchableAttribute found in SearchableAttribute.GetInstances<RegisterAchievementAttribute>())
            {
                RegisterAchievementAttribute attribute = (RegisterAchievementAttribute)found;
                Type type = attribute.target as Type;
                if (type == null || type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type) || GetAchievementDef(attribute.identifier) != null) continue;
                string token = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant();
                achievementDefs.Add(new AchievementDef
                {
                    identifier = attribute.identifier,
                    unlockableRewardIdentifier = attribute.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = attribute.prerequisiteAchievementIdentifier,
                    nameToken = token + "_NAME",
                    descriptionToken = token + "_DESCRIPTION",
                    type = type,
                    serverTrackerType = attribute.serverTrackerType,
                    lunarCoinReward = attribute.lunarCoinReward
                });
            }
            LocalUserManager.onUserSignIn -= OnUserSignIn;
            LocalUserManager.onUserSignIn += OnUserSignIn;
            LocalUserManager.onUserSignOut -= OnUserSignOut;
            LocalUserManager.onUserSignOut += OnUserSignOut;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) OnUserSignIn(user);
        }

        private static void OnUserSignIn(LocalUser user)
        {
            UserAchievementManager manager = new UserAchievementManager(user);
            userManagers[user] = manager;
            manager.Refresh();
        }

        private static void OnUserSignOut(LocalUser user)
        {
            GetUserAchievementManager(user)?.Dispose();
            userManagers.Remove(user);
        }

        public static void OnAchievementsChanged(UserProfile profile)
        {
            foreach (UserAchievementManager manager in userManagers.Values) if (manager.userProfile == profile) manager.Refresh();
        }
    }

    public class UserAchievementManager
    {
        public readonly LocalUser localUser;
        private readonly Dictionary<AchievementDef, BaseAchievement> installed = new Dictionary<AchievementDef, BaseAchievement>();
        private readonly HashSet<AchievementDef> serverAchievementTrackingMask = new HashSet<AchievementDef>();

        public UserAchievementManager(LocalUser localUser) { this.localUser = localUser; }

        public UserProfile userProfile => localUser.userProfile;

        // Installs what the profile lacks (with its prerequisite met) and uninstalls what it has gained.
        public void Refresh()
        {
            foreach (AchievementDef def in AchievementManager.allAchievementDefs)
            {
                bool wanted = !userProfile.HasAchievement(def.identifier)
                    && (string.IsNullOrEmpty(def.prerequisiteAchievementIdentifier) || userProfile.HasAchievement(def.prerequisiteAchievementIdentifier));
                if (wanted && !installed.ContainsKey(def))
                {
                    BaseAchievement achievement = (BaseAchievement)Activator.CreateInstance(def.type);
                    achievement.owner = this;
                    achievement.achievementDef = def;
                    installed[def] = achievement;
                    achievement.OnInstall();
                }
                else if (!wanted && installed.TryGetValue(def, out BaseAchievement achievement))
                {
                    installed.Remove(def);
                    achievement.OnUninstall();
                }
            }
        }

        public void GrantAchievement(AchievementDef achievementDef) => userProfile.AddAchievement(achievementDef.identifier, true);

        public void SetServerAchievementTracked(AchievementDef achievementDef, bool shouldTrack)
        {
            if (shouldTrack) serverAchievementTrackingMask.Add(achievementDef);
            else serverAchievementTrackingMask.Remove(achievementDef);
            SyncServerTracking();
        }

        // Hands the tracked set to the server's tracker on this user's network user, once there is one.
        public void SyncServerTracking()
        {
            NetworkUser networkUser = localUser.currentNetworkUser;
            if (!networkUser) return;
            ServerAchievementTracker tracker = networkUser.GetComponent<ServerAchievementTracker>();
            // The game's network user object already carries this tracker; in this stub it is
            // added here on the first sync instead.
            if (!tracker) tracker = networkUser.gameObject.AddComponent<ServerAchievementTracker>();
            foreach (AchievementDef def in AchievementManager.allAchievementDefs) tracker.SetAchievementTracked(def, serverAchievementTrackingMask.Contains(def));
        }

        public void HandleServerAchievementCompleted(AchievementDef achievementDef)
        {
            if (installed.TryGetValue(achievementDef, out BaseAchievement achievement)) achievement.Grant();
        }

        public void Dispose()
        {
            foreach (BaseAchievement achievement in new List<BaseAchievement>(installed.Values)) achievement.OnUninstall();
            installed.Clear();
        }
    }

    public class ServerAchievementTracker : MonoBehaviour
    {
        private readonly Dictionary<AchievementDef, BaseServerAchievement> running = new Dictionary<AchievementDef, BaseServerAchievement>();

        public NetworkUser networkUser => GetComponent<NetworkUser>();

        public void SetAchievementTracked(AchievementDef achievementDef, bool shouldTrack)
        {
            if (shouldTrack && achievementDef.serverTrackerType != null && !running.ContainsKey(achievementDef))
            {
                BaseServerAchievement achievement = (BaseServerAchievement)Activator.CreateInstance(achievementDef.serverTrackerType, true);
                achievement.serverAchievementTracker = this;
                achievement.achievementDef = achievementDef;
                running[achievementDef] = achievement;
                achievement.OnInstall();
            }
            else if (!shouldTrack && running.TryGetValue(achievementDef, out BaseServerAchievement achievement))
            {
                running.Remove(achievementDef);
                achievement.OnUninstall();
            }
        }

        // Stands in for the RPC that tells the owning client its server-side achievement is done.
        public void CallRpcGrantAchievement(AchievementDef achievementDef) =>
            AchievementManager.GetUserAchievementManager(networkUser ? networkUser.localUser : null)?.HandleServerAchievementCompleted(achievementDef);

        private void OnDestroy()
        {
            foreach (BaseServerAchievement achievement in new List<BaseServerAchievement>(running.Values)) achievement.OnUninstall();
            running.Clear();
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public UserAchievementManager owner;
        public AchievementDef achievementDef;
        public BodyIndex requiredBodyIndex = BodyIndex.None;
        public bool shouldGrant;
        private bool _meetsBodyRequirement;

        public LocalUser localUser => owner.localUser;

        public bool meetsBodyRequirement
        {
            get => _meetsBodyRequirement;
            private set
            {
                if (_meetsBodyRequirement == value) return;
                _meetsBodyRequirement = value;
                if (value) OnBodyRequirementMet();
                else OnBodyRequirementBroken();
            }
        }

        public virtual void OnInstall()
        {
            requiredBodyIndex = LookUpRequiredBodyIndex();
            if (requiredBodyIndex == BodyIndex.None) return;
            localUser.onBodyChanged += HandleBodyChangedForBodyRequirement;
            HandleBodyChangedForBodyRequirement();
        }

        public virtual void OnUninstall()
        {
            if (requiredBodyIndex != BodyIndex.None)
            {
                localUser.onBodyChanged -= HandleBodyChangedForBodyRequirement;
                meetsBodyRequirement = false;
            }
            SetServerTracked(false);
        }

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;

        public virtual void OnBodyRequirementMet() { }

        public virtual void OnBodyRequirementBroken() { }

        // Between bodies (dead, or not yet spawned) the last answer holds.
        private void HandleBodyChangedForBodyRequirement()
        {
            CharacterBody body = localUser.cachedBody;
            if (body) meetsBodyRequirement = body.bodyIndex == requiredBodyIndex;
        }

        public void Grant()
        {
            if (shouldGrant) return;
            shouldGrant = true;
            owner.GrantAchievement(achievementDef);
        }

        public void SetServerTracked(bool shouldTrack) => owner.SetServerAchievementTracked(achievementDef, shouldTrack);
    }

    public abstract class BaseServerAchievement
    {
        public ServerAchievementTracker serverAchievementTracker;
        public AchievementDef achievementDef;

        public NetworkUser networkUser => serverAchievementTracker ? serverAchievementTracker.networkUser : null;

        public virtual void OnInstall() { }

        public virtual void OnUninstall() { }

        public void Grant() => serverAchievementTracker.CallRpcGrantAchievement(achievementDef);
    }
}
