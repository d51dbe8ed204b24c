/*
 * Records challenge progress as bit flags. Unlocked holds nine earned challenges, Read marks which
 * of them were claimed as books, and Completed counts distinct site ids for milestones. Complete
 * sets flags from the site count and from the box's rating, elite and final marks. ReadBook then
 * claims one pending flag, worth two points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PovStrongboxes;

public sealed class Journal
{
    public int Unlocked, Read;
    public const int ChallengeCount = 9, PointsPerBook = 2;
    private const int OriginalPrerequisites = 31, FinalChallenge = 32;

    public readonly HashSet<string> Completed = new(StringComparer.Ordinal);

    /// <summary>
    /// Requires bits 0 to 4 (mask 31) all unlocked and bit 5, the final challenge, still clear.
    /// </summary>
    public bool CanStartFinal => (Unlocked & OriginalPrerequisites) == OriginalPrerequisites && (Unlocked & FinalChallenge) == 0;

    public int Points => PointsPerBook * Enumerable.Range(0, ChallengeCount).Count(bit => (Read & (1 << bit)) != 0);
    public int Books => Enumerable.Range(0, ChallengeCount).Count(bit => (Unlocked & ~Read & (1 << bit)) != 0);

    public void RefreshMilestones()
    {
        if (Completed.Count >= 5) Unlocked |= 1;
        if (Completed.Count >= 15) Unlocked |= 2;
        if (Completed.Count >= 30) Unlocked |= 4;
        if (Completed.Count >= 45) Unlocked |= 64;
        if (Completed.Count >= 60) Unlocked |= 128;
        if (Completed.Count >= 90) Unlocked |= 256;
    }

    public bool Complete(string id, Encounter box, bool finalEligible = true)
    {
        // Diagnostic "test-" ids and repeated ids change nothing, so each site counts toward
        // milestones once.
        if (Rules.IsDiagnosticSite(id) || !Completed.Add(id)) return false;
        RefreshMilestones();
        if (box.Rating >= 12) Unlocked |= 8;
        if (box.Elite) Unlocked |= 16;
        if (box.Final && finalEligible) Unlocked |= FinalChallenge;
        return true;
    }

    public bool ReadBook()
    {
        for (int bit=0;bit<ChallengeCount;bit++)
        {
            int flag=1<<bit;
            // Claims the lowest pending bit: with Unlocked 10 and Read 2, bit 3 is read.
            if ((Unlocked&~Read&flag)!=0) { Read|=flag; return true; }
        }
        return false;
    }
}
