/*
 * Holds the custom new-game options, with defaults set in the parameterless constructor, and
 * writes them to or reads them from a save stream. The reading constructor runs this() first, so
 * every field an older save lacks keeps its default. SetData reads fields in the order GetData
 * writes them, skipping those that a save's game version predates.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;
using IXVIRO.Data;

namespace IXVIRO.GameWorld;

public class NewGameCustom
{
    public bool random_city_levelup;
    public GameMode game_mode;
    public byte starting_loan;
    public byte inflation;
    public byte buffs;
    public byte economy;
    public byte passenger_amount;
    public byte vehicles;
    public ushort ai_count;
    public byte ai_difficulty;
    public bool lose_condition;
    public bool random_start;
    public byte country;
    public int region;

    public NewGameCustom()
    {
        random_city_levelup = true;
        game_mode = GameMode.None;
        starting_loan = 1;
        inflation = 1;
        buffs = 0;
        economy = 1;
        passenger_amount = 1;
        // Bit flags 1 road, 2 trains, 4 planes, 8 ships, as NewGameSettings tests them; 15 allows
        // all four.
        vehicles = 15;
        ai_count = 0;
        ai_difficulty = 1;
        lose_condition = true;
        random_start = false;
        country = 0;
        // -1 means no region.
        region = -1;
    }
    public NewGameCustom(SavingHeader header, ReadingStream stream, GameScene scene) : this()
    {
        SetData(header, stream, scene);
    }

    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += random_city_levelup;
        stream += (byte)game_mode;
        stream += starting_loan;
        stream += inflation;
        stream += economy;
        stream += passenger_amount;
        stream += vehicles;
        stream += lose_condition;
        stream += ai_count;
        stream += ai_difficulty;
        stream += buffs;
        stream += random_start;
        stream += country;

        // The region is stored by name rather than index, with an empty string for none.
        if (region >= 0)
            stream += MainData.Regions[region].Name;
        else
            stream += "";
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        random_city_levelup = (bool)stream;

        // Saves older than 0.1.21 hold only the first bool; these reset to Classic mode, and
        // fields not set here keep constructor defaults.
        if (header.Version_game < new Version(0, 1, 21))
        {
            game_mode = GameMode.Classic;
            starting_loan = 1;
            inflation = 1;
            economy = 1;
            passenger_amount = 1;
            vehicles = 15;
            ai_count = 0;
            ai_difficulty = 1;
            return;
        }

        game_mode = (GameMode)(byte)stream;
        starting_loan = (byte)stream;
        inflation = (byte)stream;
        economy = (byte)stream;
        passenger_amount = (byte)stream;
        vehicles = (byte)stream;

        // Older saves stored a choice index, remapped here to bit flags: 0 becomes 15, 3 becomes
        // 4, 4 becomes 8, while 1 and 2 stay, and higher values are left as read.
        if (header.Version_game < new Version(1, 2, 0))
        {
            if (vehicles == 0)
                vehicles = 15;
            else if (vehicles == 1)
                vehicles = 1;
            else if (vehicles == 2)
                vehicles = 2;
            else if (vehicles == 3)
                vehicles = 4;
            else if (vehicles == 4)
                vehicles = 8;
        }

        if (header.Version_game >= new Version(0, 2, 19))
            lose_condition = (bool)stream;
        else
            lose_condition = true;

        if (header.Version_game >= new Version(0, 1, 15))
        {
            ai_count = (ushort)stream;
            ai_difficulty = (byte)stream;
        }

        if (header.Version_game >= new Version(1, 0, 5))
            buffs = (byte)stream;

        if (header.Version_game >= new Version(1, 1, 0))
        {
            random_start = (bool)stream;
            country = (byte)stream;
        }

        // GetRegionID turns the stored name back into an index.
        if (header.Version_game >= new Version(1, 1, 15))
            region = MainData.GetRegionID((string)stream);
        else
            region = -1;
    }
}
