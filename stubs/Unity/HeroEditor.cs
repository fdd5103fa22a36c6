// Stands in for the HeroEditor character asset (its Character script and state enum).
// A plain stand-in: it keeps the last state set; nothing is animated or drawn.
using UnityEngine;

namespace Assets.HeroEditor.Common.Scripts.CharacterScripts
{
    public enum CharacterState
    {
        Idle,
        DeathF
    }

    public class Character : MonoBehaviour
    {
        internal CharacterState state;

        public void SetState(CharacterState state) => this.state = state;

        public void Hit()
        {
        }

        public void Jab()
        {
        }

        public void Slash()
        {
        }
    }
}

namespace Assets.HeroEditor.Common.Scripts.Common
{
    /// <summary>Keeps the namespace, which the scripts import.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Assets.HeroEditor.Common.Scripts.Effects
{
    /// <summary>Keeps the namespace, which the scripts import.</summary>
    internal static class NamespaceMarker
    {
    }
}
