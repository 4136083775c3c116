namespace PeldeBex.Rista
{
    // Where PanelSpot put the panel, and which rule found the place (for the log).
    internal struct SpotChoice
    {
        public Area Box;
        public string Where;
    }
}
