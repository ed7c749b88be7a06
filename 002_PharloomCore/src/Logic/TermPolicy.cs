namespace PharloomCore.Logic
{
    /// <summary>
    /// How term_policy.tsv says a term resolves. Node comes first: it is the default and stands
    /// for "no policy".
    /// </summary>
    public enum TermPolicy
    {
        Node,
        Mine,
        MineTech,
        Tech,
        Assume,
        Mode,
        Region,
        Never
    }
}
