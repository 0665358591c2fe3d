/*
 * Keeps a company's lines in a growable list, giving each new line an ID equal to its position.
 * GenerateLines walks every road vehicle, train, plane and ship, and AddVehicleToLine joins each
 * to the first line whose CanAdd accepts it, opening a new line otherwise. Lines are saved as a
 * count followed by each line, and loading rebuilds them with IDs taken from their load position.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using IXVIRO.UI;
using IXVIRO.GameWorld.AI;
using IXVIRO.GameWorld.Users;
using System;
using IXVIRO.Data.Entities;
using IXVIRO.Data;

namespace IXVIRO.GameWorld;

public class LineManager
{
    public GrowArray<Line> Lines { get; private set; }

    public LineManager()
    {
        Lines = new GrowArray<Line>(1);
    }

    public void Update(GameScene scene)
    {
        for (int i = 0; i < Lines.Count; i++)
            Lines[i].Update(scene);
    }

    public void GenerateLines(Company company, GameScene scene)
    {
        for (int i = 0; i < company.Road_vehicles; i++)
            AddVehicleToLine(company.GetRoadVehicle(i), scene);
        for (int i = 0; i < company.Trains; i++)
            AddVehicleToLine(company.GetTrain(i), scene);
        for (int i = 0; i < company.Planes; i++)
            AddVehicleToLine(company.GetPlane(i), scene);
        for (int i = 0; i < company.Ships; i++)
            AddVehicleToLine(company.GetShip(i), scene);
    }

    /// <summary>
    /// CanAdd joins the vehicle as a side effect, so returning on the first true keeps it from
    /// joining two lines. Route counters rise only when the new line belongs to the player's
    /// company.
    /// </summary>
    public void AddVehicleToLine(IXVIRO.GameWorld.Users.VehicleBaseUser vehicle, GameScene scene)
    {
        for (int i = 0; i < Lines.Count; i++)
        {
            if (Lines[i].CanAdd(vehicle))
                return;
        }

        Lines.Add(new Line(vehicle, Lines.Count));

        if (vehicle.Company == scene.Session.Player)
        {
            scene.Statistics.ChangeCounter("routes", 1);
            Main.Statistics.ChangeCounter("routes", 1);
        }
    }
    /// <summary>
    /// Matches on the first route's instructions reference, skipping empty lines; only the first
    /// matching line loses the vehicle.
    /// </summary>
    public void RemoveVehicle(IXVIRO.GameWorld.Users.VehicleBaseUser vehicle)
    {
        for (int i = 0; i < Lines.Count; i++)
        {
            if (Lines[i].Vehicles > 0 && Lines[i].Routes[0].Instructions == vehicle.Route.Instructions)
            {
                Lines[i].RemoveVehicle(vehicle);
                return;
            }
        }
    }

    /// <summary>
    /// Compares by reference with each line's shared instructions; null when no line holds the
    /// vehicle's instructions.
    /// </summary>
    public Line GetLine(IXVIRO.GameWorld.Users.VehicleBaseUser vehicle)
    {
        for (int i = 0; i < Lines.Count; i++)
        {
            if (Lines[i].Instructions == vehicle.Route.Instructions)
                return Lines[i];
        }

        return null;
    }
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += Lines.Count;
        for (int i = 0; i < Lines.Count; i++)
            Lines[i].GetData(stream);
    }
    public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        Lines.Clear();
        int line_count = (int)stream;
        for (int i = 0; i < line_count; i++)
            Lines.Add(new Line(i, header.Version_game, stream, scene));
    }
}
