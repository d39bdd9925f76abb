// Stand-in for Risk of Rain 2's teams (the game can't be had here): team indices and masks, the
// team component that lists each team's members, and the team manager holding each team's
// experience and level.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    [Serializable]
    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask all = new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };
        public static readonly TeamMask allButNeutral = GetEnemyTeams(TeamIndex.Neutral, all);

        private static TeamMask GetEnemyTeams(TeamIndex teamIndex, TeamMask from)
        {
            from.RemoveTeam(teamIndex);
            return from;
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            return GetEnemyTeams(teamIndex, allButNeutral);
        }

        public bool HasTeam(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count)
            {
                a &= (byte)~(1 << (int)teamIndex);
            }
        }
    }

    public class TeamComponent : NetworkBehaviour
    {
        private static readonly List<TeamComponent>[] teamsList = NewTeamsList();
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnlyTeamsList = Array.ConvertAll(teamsList, l => l.AsReadOnly());
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();

        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        private bool listed;

        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value)
                {
                    return;
                }
                Unlist();
                _teamIndex = value;
                if (isActiveAndEnabled)
                {
                    List();
                }
            }
        }

        private static List<TeamComponent>[] NewTeamsList()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++)
            {
                lists[i] = new List<TeamComponent>();
            }
            return lists;
        }

        private void List()
        {
            if (!listed && _teamIndex >= 0 && _teamIndex < TeamIndex.Count)
            {
                teamsList[(int)_teamIndex].Add(this);
                listed = true;
            }
        }

        private void Unlist()
        {
            if (listed)
            {
                teamsList[(int)_teamIndex].Remove(this);
                listed = false;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            List();
        }

        private void OnDisable()
        {
            Unlist();
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnlyTeamsList[(int)teamIndex] : noMembers;
        }
    }

    public class TeamManager : MonoBehaviour
    {
        private static TeamManager _instance;
        private readonly ulong[] teamExperience = new ulong[(int)TeamIndex.Count];
        private readonly uint[] teamLevels = { 1, 1, 1, 1, 1 };

        /// <summary>
        /// In this stub, reading the property creates a new TeamManager object whenever none
        /// exists, so it never gives null; in the game the instance is set by a TeamManager that is
        /// already enabled.
        /// </summary>
        public static TeamManager instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = new GameObject("TeamManager").AddComponent<TeamManager>();
                }
                return _instance;
            }
        }

        // Experience needed for a level: 20 * (1 - 1.55^(level - 1)) / (1 - 1.55).
        private static ulong GetExperienceForLevel(uint level)
        {
            return (ulong)(20.0 * (1.0 - Math.Pow(1.55, level - 1.0)) / (1.0 - 1.55));
        }

        public uint GetTeamLevel(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count ? teamLevels[(int)teamIndex] : 1u;
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count)
            {
                return;
            }
            teamExperience[(int)teamIndex] += experience;
            OnTeamExperienceChanged(teamIndex);
        }

        private void OnTeamExperienceChanged(TeamIndex teamIndex)
        {
            uint level = 1;
            while (level < 99 && GetExperienceForLevel(level + 1) <= teamExperience[(int)teamIndex])
            {
                level++;
            }
            if (teamLevels[(int)teamIndex] == level)
            {
                return;
            }
            teamLevels[(int)teamIndex] = level;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(teamIndex))
            {
                if (member.body)
                {
                    member.body.MarkAllStatsDirty();
                }
            }
        }
    }
}
