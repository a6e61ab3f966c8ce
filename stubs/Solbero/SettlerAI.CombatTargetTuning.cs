// Stand-in for Solbero's settler AI: the resident combat policy (keep, test and clear the
// hostile target).
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>Ordinary residents fight back: a live target keeps the resident alerted.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyResidentCombatPolicy()
        {
            if (m_targetCreature != null && !m_targetCreature.IsDead()) m_alerted = true;
        }

        /// <summary>The creature's own AI is after this resident (or the given player).</summary>
        public bool Threatens(Character creature, Player player)
        {
            MonsterAI ai = creature != null ? creature.GetComponent<MonsterAI>() : null;
            Character victim = ai != null ? ai.GetTargetCreature() : null;
            return victim != null && (victim == m_character || (player != null && victim == player));
        }

        /// <summary>Forgets the hostile target and the alert.</summary>
        public void ClearHostileTarget()
        {
            m_targetCreature = null;
            m_alerted = false;
        }
    }
}
