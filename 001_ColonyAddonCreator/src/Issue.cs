/*
 * Pairs a severity level with message text.
 */
namespace ColonyAddonCreator
{
    public class Issue
    {
        public IssueLevel Level;
        public string Text;

        public Issue(IssueLevel l, string t)
        {
            Level = l; Text = t;
        }

        public override string ToString()
        {
            // Prefixes pad to nine characters so messages align; other levels print as Tip.
            return (Level == IssueLevel.Error ? "ERROR    " : Level == IssueLevel.Warning ? "Warning  " : "Tip      ") + Text;
        }
    }
}
