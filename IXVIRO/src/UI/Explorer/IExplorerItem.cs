/*
 * Explorer entry with a main button and labels, a valid flag with a default, selection, an alt
 * setting, ordering against another entry by sort id, column sizes read and written through int
 * arrays, and filter categories it fills and matches against.
 */
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI.Explorer
{
    public interface IExplorerItem
    {
        bool Valid { get; set; }
        bool Valid_default { get; }
        bool Selected { get; }

        Button Main_control { get; }
        Label[] Labels { get; }

        void Update(GameScene scene, Company company);
        void SetExplorer(object explorer);
        void SetAlt(bool alt);
        bool Smaller(IExplorerItem other, int sort_id);

        void GetSizes(int[] sizes);
        void SetSizes(int[] sizes);

        void FillCategories(FilterCategory[] categories);
        bool Matches(FilterCategory[] categories, GameScene scene, Company company, CityUser city);

        void SetSelected(bool selected);
    }
}
