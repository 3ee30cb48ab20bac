namespace TheGreatestMap;

/// <summary>How many cells of each material have been built on.</summary>
internal struct Tally
{
    public int Wood;
    public int Stone;
    public int Iron;
    public int Marble;
    public int Paved;
    public int Dirt;
    public int Farm;

    /// <summary>
    /// Kinds without a counter, None among them, are not counted.
    /// </summary>
    public void Add(BuiltKind kind)
    {
        switch (kind)
        {
            case BuiltKind.Wood: Wood++; break;
            case BuiltKind.Stone: Stone++; break;
            case BuiltKind.Iron: Iron++; break;
            case BuiltKind.Marble: Marble++; break;
            case BuiltKind.Paved: Paved++; break;
            case BuiltKind.Dirt: Dirt++; break;
            case BuiltKind.Farm: Farm++; break;
        }
    }

    /// <summary>The material with the most cells among the proper building materials; when none of
    /// those has been built, the one with the most among paving, dirt and fields. Ties go to the
    /// higher rank.</summary>
    public BuiltKind Winner()
    {
        // The four proper materials always come first, so one wood cell outranks any amount of
        // paving.
        if (Wood + Stone + Iron + Marble <= 0)
        {
            // None with a count of 0 fills the fourth slot. It can only tie at 0, and an all-zero
            // result comes back as None anyway.
            return Most(BuiltKind.Paved, Paved, BuiltKind.Dirt, Dirt, BuiltKind.Farm, Farm,
                        BuiltKind.None, 0);
        }

        return Most(BuiltKind.Wood, Wood, BuiltKind.Stone, Stone, BuiltKind.Iron, Iron,
                    BuiltKind.Marble, Marble);
    }

    private static BuiltKind Most(BuiltKind a, int na, BuiltKind b, int nb,
                                          BuiltKind c, int nc, BuiltKind d, int nd)
    {
        var kind = a;
        var n = na;
        if (nb > n || (nb == n && MapPaint.Rank(b) > MapPaint.Rank(kind)))
        {
            kind = b;
            n = nb;
        }

        if (nc > n || (nc == n && MapPaint.Rank(c) > MapPaint.Rank(kind)))
        {
            kind = c;
            n = nc;
        }

        if (nd > n || (nd == n && MapPaint.Rank(d) > MapPaint.Rank(kind)))
        {
            kind = d;
            n = nd;
        }

        // When none of the four has any cells, the result is None, not the first kind.
        return n > 0 ? kind : BuiltKind.None;
    }
}
