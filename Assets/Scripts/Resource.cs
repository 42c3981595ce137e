/*
 * Installs the product of a recipe as a resource file in a computer's virtual file system, and
 * defines the three resource kinds it can create. InstallResourceFile looks up the recipe and
 * checks that its product maps to FileType.Resource. It finds the product's default folder through
 * UserFile.GetProperties. It then either only validates (perform false) or adds the file.
 * RecipeCallback wraps it and returns just the validity flag. Patch, Library and Source carry no
 * data, so a clone is simply a new instance.
 */
using System;
using Newtonsoft.Json;
using static VFS;

[JsonObject(MemberSerialization.OptIn)]
public abstract class Resource : UserFile
{
    /// <summary>
    /// Valid is false only when quantity is -1 and a file named after the recipe already exists in
    /// the type's default folder. The file is non-null only when perform is true and the product is
    /// Patch, Library or Source.
    /// </summary>
    public static (bool valid, File file) InstallResourceFile(Guid recipeID, VFS vfs, bool perform, int? quantity = null, string path = null)
    {
        Recipe recipe = Recipe.Recipes[recipeID];
        (Type type, string name, int defaultQuantity) = recipe.GetProduct();
        // An explicit quantity overrides the recipe default; passing null with a default of 5
        // installs 5 licenses.
        quantity = quantity ?? defaultQuantity;
        if (GetProperties(type).type != FileType.Resource) throw new ArgumentException("Specified recipe does not produce a resource");

        // With a quantity of -1 the install is refused when that file is already present.
        if (quantity == -1)
        {
            if (vfs.ValidPath(GetProperties(type).path + "/" + recipe.Name)) return (false, null);
        }

        if (perform)
        {
            // Uses the caller's folder if one is given, otherwise the type's default folder; the
            // node must be a directory for the cast to succeed.
            Directory parent = (Directory) vfs.GetNode(path ?? GetProperties(type).path);

            if (type == typeof(Patch))
            {
                // Overwrite replaces a same-named file, and the quantity becomes its license
                // count.
                return (true, parent.AddFile(name, new Patch(), recipe.Size, overwrite: true, licenses: quantity.Value));
            }
            else if (type == typeof(Library))
            {
                return (true, parent.AddFile(name, new Library(), recipe.Size, overwrite: true, licenses: quantity.Value));
            }
            else if (type == typeof(Source))
            {
                return (true, parent.AddFile(name, new Source(), recipe.Size, overwrite: true, licenses: quantity.Value));
            }
        }

        return (true, null);
    }

    public static bool RecipeCallback(Computer computer, bool perform, Guid recipeID, int quantity)
    {
        return InstallResourceFile(recipeID, computer.VFS, perform, quantity).valid;
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Patch : Resource
    {
        public override object Clone() => new Patch();
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Library : Resource
    {
        public override object Clone() => new Library();
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Source : Resource
    {
        public override object Clone() => new Source();
    }
}
