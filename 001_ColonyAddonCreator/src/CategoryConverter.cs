/*
 * Two ListConverter subclasses supply their value lists by asking GameCatalog.Current about
 * GameCatalog.Project, one for categories and one for resource categories.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Windows.Forms;

namespace ColonyAddonCreator
{
    public class CategoryConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            // The catalog is queried on every call, so the result follows whatever catalog and
            // project are current.
            return GameCatalog.Current.Categories(GameCatalog.Project);
        }
    }

    public class ResourceCategoryConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            return GameCatalog.Current.ResourceCategories(GameCatalog.Project);
        }
    }
}
