namespace Stratum.Core.Net
{
    /// <summary>The id a message starts with. The requests a player makes of the server; the numbers
    /// below them are left for the connection, login, world, player, chat and voice messages.</summary>
    public enum Msg : byte
    {
        Strike = 32, Shoot, UseMob, OpenBox, BoxSlot, BoxClose, Sleep, Drop, Fertilize, Mount, Park, SetSign,
    }
}
