/*
 * Shows a single image preview for a mod. The path given to Create is kept and passed to
 * AddImagePreview, and then the parent is updated.
 */
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using IXVIRO.Data;

namespace IXVIRO.UI.Modding
{
    public class ModImageView:ModEditTemplate
    {
        /// <summary>
        /// Set once in the constructor and read only by CreateControls.
        /// </summary>
        string path;
        private ModImageView(string path, ModHeader header, ControlCollection parent, JALVOTRO.Engine.GameEngine engine) : base(header, parent, engine)
        {
            this.path = path;
            CreateControls();
        }

        public static IControl Create(string path, ModHeader header, ControlCollection parent, JALVOTRO.Engine.GameEngine engine)
        {
            ModImageView result = new ModImageView(path, header, parent, engine);
            return result.Collection;
        }

        private void CreateControls()
        {
            AddImagePreview(path);
            UpdateParent();
        }
    }
}
