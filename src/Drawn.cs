namespace TheGreatestMap
{
    // One marker on the map as a map update styles it: its pin, its record and its kind, whether
    // it must be drawn whatever thinning says, and whether thinning holds it back.
    internal struct Drawn
    {
        public Minimap.PinData Pin;
        public SharedPin Shared;
        public Category? Kind;
        public bool Always;
        public bool Held;
    }
}
