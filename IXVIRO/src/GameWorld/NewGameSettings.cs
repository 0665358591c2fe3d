/*
 * Wraps a NewGameCustom together with the player companies and a world seed, exposing the options
 * through read-only properties and turning option codes into amounts for loan, inflation and
 * passenger minimums. Discover mode forces zero AI, no buffs and, once Validate runs, no region.
 * Saving writes the seed, the custom options, the player count and each player; loading reads them
 * back in that order.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using Color = Microsoft.Xna.Framework.Color;

namespace IXVIRO.GameWorld;

public class NewGameSettings
{
    public CompanyCustom[] Players { get; private set; }
    public string Seed { get; private set; }

    public bool Random_city_levelup => custom.random_city_levelup;
    public GameMode Game_mode => custom.game_mode;
    public byte Passengers_amount => custom.passenger_amount;
    public byte AI_difficulty => custom.ai_difficulty;
    public ushort AI => Game_mode == GameMode.Discover ? (ushort)0 : custom.ai_count;
    public bool All_vehicles => custom.vehicles == 15;
    public bool Road_vehicles_only => custom.vehicles == 1;
    public bool Trains_only => custom.vehicles == 2;
    public bool Planes_only => custom.vehicles == 4;
    public bool Ships_only => custom.vehicles == 8;
    /// <summary>
    /// Raw bit flags; the Only properties above compare for exact equality, while RoadVehicles
    /// through Ships test single bits.
    /// </summary>
    public byte Vehicles_flag => custom.vehicles;
    public byte Economy => custom.economy;
    public byte Starting_loan => custom.starting_loan;
    public byte Inflation => custom.inflation;
    public bool Can_lose => custom.lose_condition;
    public bool Buffs_random => Game_mode != GameMode.Discover && custom.buffs == 1;
    public bool Buffs_to_all => Game_mode != GameMode.Discover && custom.buffs == 2;
    public bool Random_start => custom.random_start;
    public byte Country => custom.country;
    public RegionEntity Region => custom.region < 0 ? null : MainData.Regions[custom.region];

    private NewGameCustom custom;

    public NewGameSettings(CompanyCustom[] players, NewGameCustom custom, string seed = null)
    {
        Players = players;
        this.custom = custom;
        // Without a seed one is built from the current UTC long date string followed by the
        // millisecond and second values.
        Seed = seed ?? (DateTime.UtcNow.ToLongDateString() + DateTime.UtcNow.Millisecond + DateTime.UtcNow.Second);
    }
    /// <summary>
    /// custom and Players are both created inside SetData from the stream.
    /// </summary>
    public NewGameSettings(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        SetData(header, stream, scene);
    }

    public void SetModMode()
    {
        custom.game_mode = GameMode.Mod;
    }
    public void ExitModMode()
    {
        custom.game_mode = GameMode.None;
    }

    public void Validate()
    {
        if (custom.region >= 0 && Game_mode == GameMode.Discover)
            custom.region = -1;
    }
    public void CheckGameMode()
    {
    }

    public static NewGameSettings GetEmpty(string seed = null)
    {
        return new NewGameSettings(new CompanyCustom[0], new NewGameCustom(), seed);
    }
    public static NewGameSettings GetDebug(string seed = null)
    {
        CompanyCustom player = new CompanyCustom("Player Company", Color.White, Color.Crimson, 0);

        return new NewGameSettings(new CompanyCustom[] { player }, new NewGameCustom(), seed);
    }

    /// <summary>
    /// Code 0 gives 70% of the default loan, 2 gives 150%, any other code the default. Example:
    /// default 1000 gives 700 or 1500; multiplying before dividing keeps the integer result exact
    /// for these numbers.
    /// </summary>
    public long GetStartingLoan()
    {
        long res = MainData.Defaults.Starting_loan;
        if (custom.starting_loan == 0)
            return res * 7 / 10;
        else if (custom.starting_loan == 2)
            return res * 15 / 10;
        else
            return res;
    }

    public void OverrideInflation(byte inflation)
    {
        custom.inflation = inflation;
    }
    public int GetInflation()
    {
        return MainData.Defaults.Inflation * custom.inflation;
    }
    /// <summary>
    /// Economy 0 halves the amount. Economy 2 adds half the amount when max is above twice the
    /// amount, else moves halfway toward max. Example: amount 100 and max 300 give 150; max 160
    /// gives 130. Other codes return the amount unchanged.
    /// </summary>
    public int AdjustMinPassengersEconomy(int amount, int max)
    {
        if (custom.economy == 0)
            return amount / 2;
        else if (custom.economy == 2)
        {
            if (max > amount * 2)
                return amount + amount / 2;
            else
                return amount + (max - amount) / 2;
        }
        else
            return amount;
    }

    /// <summary>
    /// Valid when the entity's Vehicle_flag shares at least one bit with the allowed flags; with 15
    /// any flag using the low four bits passes.
    /// </summary>
    public bool VehicleIsValid(VehicleBaseEntity entity)
    {
        return (custom.vehicles & entity.Vehicle_flag) > 0;
    }
    public bool RoadVehicles()
    {
        return (custom.vehicles & 1) > 0;
    }
    public bool Trains()
    {
        return (custom.vehicles & 2) > 0;
    }
    public bool Planes()
    {
        return (custom.vehicles & 4) > 0;
    }
    public bool Ships()
    {
        return (custom.vehicles & 8) > 0;
    }

    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += Seed;
        custom.GetData(header, stream);
        stream += Players.Length;
        for (int i = 0; i < Players.Length; i++)
            Players[i].GetData(header, stream);
    }
    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        Seed = (string)stream;

        custom = new NewGameCustom(header, stream, scene);

        // The stored player count sizes the array before each company is read.
        Players = new CompanyCustom[(int)stream];
        for (int i = 0; i < Players.Length; i++)
            Players[i] = new CompanyCustom(header, stream, scene);
    }
}
