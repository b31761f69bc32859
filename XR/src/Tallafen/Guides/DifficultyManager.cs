/*
 * Holds the current guide difficulty as a process-wide singleton, exposes per-level checks, and
 * notifies subscribers through OnDifficultyChanged every time SetDifficulty runs, even when the
 * level is unchanged.
 */
using System;

namespace Tallafen.Guides
{
    public class DifficultyManager
    {
        public static DifficultyManager Instance { get; private set; }
        public Action OnDifficultyChanged;

        public GuideDifficulty Difficulty { get; private set; }
        public bool IsAutoPlayback => Difficulty is GuideDifficulty.Level0;
        public bool IsLevel1 => Difficulty is GuideDifficulty.Level1;
        public bool IsLevel2 => Difficulty is GuideDifficulty.Level2;
        public bool IsLevel3 => Difficulty is GuideDifficulty.Level3;
        public bool IsLevel4 => Difficulty is GuideDifficulty.Level4;
        public bool GhostsAreVisible => IsLevel1 || IsLevel2;

        public DifficultyManager()
        {
            // Only the first constructed instance becomes Instance; later instances still work but
            // are not reachable through it.
            if (Instance == null)
            {
                Instance = this;
            }
        }

        public void SetDifficulty(GuideDifficulty level)
        {
            Difficulty = level;
            OnDifficultyChanged?.Invoke();
        }
    }
}
