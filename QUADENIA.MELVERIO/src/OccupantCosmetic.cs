/*
 * Serializable cosmetic entry naming a slot and template, forming a tree through Children, with a
 * recursive deep copy.
 */
using System.Linq;

namespace QUADENIA.MELVERIO;

[System.Serializable]
public sealed class OccupantCosmetic
{
    public string Slot;
    public string Template;
    public bool Enabled = true;
    public OccupantCosmetic[] Children;

    internal OccupantCosmetic Copy() => new() { Slot = Slot, Template = Template, Enabled = Enabled, Children = Children?.Select(c => c.Copy()).ToArray() };
}
