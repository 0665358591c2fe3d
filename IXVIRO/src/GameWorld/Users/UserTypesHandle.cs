/*
 * Translates between user kinds and saved references. GetUserType maps each kind to its class,
 * GetData writes a user as its type and ID, and SetData reads them back and finds the user in the
 * scene's or session's lists.
 */
using JALVOTRO.Utility;
using System;

namespace IXVIRO.GameWorld.Users
{
    public static class UserTypesHandle
    {
        public static Type GetUserType(UserTypes type)
        {
            // UI and any other unlisted kind map to null.
            return type switch
            {
                UserTypes.City => typeof(CityUser),
                UserTypes.Plane => typeof(PlaneUser),
                UserTypes.Road_vehicle => typeof(RoadVehicleUser),
                UserTypes.Ship => typeof(ShipUser),
                UserTypes.Train => typeof(TrainUser),
                _ => null
            };
        }


        public static void GetData(IUser user, SavingStream stream)
        {
            // A null user writes a single int and no ID, unlike the two ints written for any other
            // user.
            if (user == null)
            {
                //Only called by plane, when map is deleted
                stream += 7; //Just remove type
                return;
            }
            stream += (int)user.Type;
            stream += user.Type_id;
        }
        public static IUser SetData(ReadingStream stream, GameScene scene)
        {
            UserTypes type = (UserTypes)(int)stream;
            // For None no ID follows, so the ID is not read.
            if (type == UserTypes.None)
            {
                return null;
            }
            int id = stream;
            // -1 is the ID a destroyed user reports, so it resolves to null.
            if (id == -1)
            {
                return null;
            }
            // The ID indexes the list each kind registered in, and cities are found through their
            // City entry. Other kinds have their ID read and still return null.
            switch (type)
            {
                case UserTypes.City:
                    return scene.Cities[id].User;
                case UserTypes.Plane:
                    return scene.Session.Planes[id];
                case UserTypes.Road_vehicle:
                    return scene.Session.Road_vehicles[id];
                case UserTypes.Ship:
                    return scene.Session.Ships[id];
                case UserTypes.Train:
                    return scene.Session.Trains[id];
            }
            return null;
        }
    }
}
