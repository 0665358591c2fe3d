/*
 * Anchors a UI control to a world location. Each Draw projects the location to the screen,
 * converts it to world-UI units and places a ControlContainer holding the control there.
 * Containers are reused through a counter: ClearCount resets it, each Draw takes the next
 * container from GetParent, and FinishCount closes any left unused. The user is listed in its
 * chunk and in Session.UI_users, and Destroy undoes both.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;

namespace IXVIRO.GameWorld.Users
{
    public class UIUser : IUser, IStaticUser
    {
        /// <summary>
        /// Containers created so far; index count is the next one GetParent hands out.
        /// </summary>
        private GrowArray<ControlContainer> parents;
        /// <summary>
        /// Number of containers taken since the last ClearCount.
        /// </summary>
        private int count;
        Vector2 offset;

        public int ID { get; private set; }
        public DVector Location { get; private set; }
        public float Height { get; private set; }
        public IControl Control { get; private set; }

        public UserTypes Type => UserTypes.UI;
        public int Type_id => ID;
        public bool Destroyed => ID == -1;

        public UIUser(IControl control, DVector location, float height, GameScene scene)
        {
            Control = control;
            offset = control.Location_local;
            // The control's own local location is kept in offset and zeroed, so only the container
            // positions it.
            control.Location_local = Vector2.Zero;
            Location = location;
            Height = height;
            parents = new(2);

            // Destroy removes the user from the chunk at Location, which is set only here, so both
            // calls reach the same chunk.
            scene.Chunks.Get(Location).AddUser(this);
            ID = scene.Session.UI_users.Add(this);
        }

        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            if (!layers.IsMain)
            {
                //Multithreading issues
                return;
            }
            Coordinates coordinates = new((float)Location.Y, (float)Location.X + offset);
            Vector2 position = layers.Camera.ToScreen2D(new Vector3((float)coordinates.GetPositionX(), WorldMap.GetHeight(Height), (float)coordinates.GetPositionYMercator()));
            // The screen position is divided by the world UI zoom to get the container's local
            // coordinates.
            position /= ((IControl)layers.Scene.World_ui).Zoom;
            IControl parent = GetParent(layers.Scene.World_ui);
            // Centered alignment centers the container on the projected point along that axis;
            // e.g. a 100x40 container centered both ways at (500,300) is placed at (450,280).
            if (Control.horizontal_alignment == HorizontalAlignment.Center && Control.vertical_alignment == VerticalAlignment.Center)
            {
                parent.Location_local = position - parent.Size_local / 2;
            }
            else if (Control.horizontal_alignment == HorizontalAlignment.Center)
            {
                parent.Location_local = position - new Vector2(parent.Size_local.X / 2, 0);
            }
            else if (Control.vertical_alignment == VerticalAlignment.Center)
            {
                parent.Location_local = position - new Vector2(0, parent.Size_local.Y / 2);
            }
            else
            {
                parent.Location_local = position;
            }
            parent.TryUpdateSize();
        }

        public void Select(GameScene scene)
        {

        }

        public void Destroy(GameScene scene)
        {
            if (Destroyed)
            {
                return; //Prevent double destroy
            }
            scene.Session.UI_users.RemoveAt(ID);
            ID = -1;
            count = 0;
            // With count at 0, FinishCount closes every container.
            FinishCount();
            scene.Chunks.Get(Location).RemoveUser(this);
        }

        public void ClearCount()
        {
            count = 0;
        }

        public void FinishCount()
        {
            // Containers from index count upwards are closed with animation, last first, and the
            // list is cut to count.
            for (int i = parents.Count - 1; i >= count; i--)
            {
                ((IControl)parents[i]).CloseWithAnimation(true);
            }
            parents.Count = count;
        }

        /// <summary>
        /// Hands out the next existing container, or creates one sized like the control and
        /// transfers it into collection. The first container takes the control through
        /// TransferContent, and later ones through TransferContentNoParent.
        /// </summary>
        private ControlContainer GetParent(ControlCollection collection)
        {
            if (count < parents.Count)
            {
                return parents[count++];
            }
            count++;
            ControlContainer parent = new(new ContentRectangle(0, 0, Control.Size_local.X, Control.Size_local.Y, 1));
            if (count == 1)
            {
                parent.TransferContent(Control);
            }
            else
            {
                parent.TransferContentNoParent(Control);
            }
            collection.Transfer(parent);
            parents.Add(parent);
            return parent;
        }
    }
}
