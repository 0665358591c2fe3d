using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.AI;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI;
using JALVOTRO.Engine;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld.Users;

/// <summary>
/// Anything placed on the map that can be drawn and selected.
/// </summary>
public interface IStaticUser
{
    DVector Location { get; }

    /// <summary>
    /// Offset and layers are passed in by the caller, so the implementation only adds its own
    /// visuals to the given layers.
    /// </summary>
    void Draw(int offset, ThreadDrawLayer layers, GameEngine engine);

    /// <summary>
    /// Applies logic descending on type that should take action when selected
    /// </summary>
    void Select(GameScene scene);
}

/// <summary>
/// A map object with a lifetime. Type and Type_id together identify it, and Destroyed marks it for
/// removal.
/// </summary>
public interface IUser : IStaticUser
{
    bool Destroyed { get; }
    UserTypes Type { get; }
    int Type_id { get; }
}

/// <summary>
/// Names of different possible IUsers
/// </summary>
public enum UserTypes
{
    /// <summary>
    /// City
    /// </summary>
    City,
    /// <summary>
    /// Plane
    /// </summary>
    Plane,
    /// <summary>
    /// Car, Bus or Truck
    /// </summary>
    Road_vehicle,
    /// <summary>
    /// Ship
    /// </summary>
    Ship,
    /// <summary>
    /// Train or similar
    /// </summary>
    Train,
    /// <summary>
    /// User Interfaces, graphic effects without locations
    /// </summary>
    UI,
    /// <summary>
    /// Device generating RouteInstances
    /// </summary>
    RouteUser,
    /// <summary>
    /// Doesn't exist
    /// </summary>
    None,
    /// <summary>
    /// Firework
    /// </summary>
    Fireworks,
    /// <summary>
    /// Line leading to a marker location
    /// </summary>
    ArrowLine
}
