namespace VELNORA.ComponentModel
{
    /// <summary>
    /// Item validation. The tray only injects it; the sync itself reports the items it cannot send
    /// (ItemValidatorInfo, ItemValidatorChanged), so it holds no members.
    /// </summary>
    public class ItemValidatorService : IItemValidatorService
    {
    }
}
