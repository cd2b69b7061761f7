namespace Stratum.Core.Net
{
    /// <summary>The id a message starts with. Below 32: the connection, login, players, chat, voice and
    /// what the server tells of the world (Move, Chat, Voice and Block go both ways, the server adding who).
    /// From 32: the requests a player makes of the server.</summary>
    public enum Msg : byte
    {
        Login, Welcome, Bye, Joined, Left, Move, Chat, Voice, Block,
        SignChanged, BoxOpened, BoxChanged, Mobs, Mounted, Sleepers, Gave,
        Strike = 32, Shoot, UseMob, OpenBox, BoxSlot, BoxClose, Sleep, Drop, Fertilize, Mount, Park, SetSign,
    }
}
