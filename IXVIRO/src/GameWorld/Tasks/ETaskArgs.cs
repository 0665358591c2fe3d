namespace IXVIRO.GameWorld.Tasks;

/// <summary>
/// Tag byte written before a task's body; the values are the case numbers GameTasks.GetTask reads.
/// </summary>
public enum ETaskArgs : byte
{
    FIRST_HUB = 0,
    FIRST_ROUTE = 1,
    FOOTHOLD = 2,
    CONNECT_CITIES = 4,
    CONNECT_COUNTRY = 8,
    CONNECT_CITY_MULTI = 13,
    CONNECT_COUNTRIES = 16,
}
