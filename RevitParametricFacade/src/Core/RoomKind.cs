namespace RevitParametricFacade.Core
{
    /// <summary>What a room is used for; the order follows FurnitureModel.KindNames.</summary>
    public enum RoomKind
    {
        Bedroom = 0,
        Living = 1,
        Dining = 2,
        Office = 3,         // open office
        PrivateOffice = 4,
        Meeting = 5,
        Classroom = 6,
        Restaurant = 7,     // restaurant / café
        Waiting = 8,        // waiting area / lobby
        Library = 9,        // library / reading room
        Majlis = 10,        // Arabic sitting room
    }
}
