namespace IXVIRO.GameWorld.AI
{
    /// <summary>
    /// Leading byte of a saved plan; the values are the cases CompanyAI.GetPlan reads.
    /// </summary>
    public enum IAIPlanType : byte
    {
        AddStops = 4,
    }
}
