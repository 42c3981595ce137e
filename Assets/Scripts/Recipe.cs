/*
 * Defines craftable recipes held in the static Recipes registry, which is loaded from and exported
 * to JSON, with requirements and callbacks stored as compact strings by custom converters. A
 * recipe's product is a string of type, name and quantity that GetProduct parses. Its requirements
 * point at other recipes whose products are files in a computer's VFS, and GetAvailRequirements
 * counts the licenses held for each. GetStatus combines disk space, a progress file under
 * /System/Recipes, callback checks and those license counts; ConsumeRequirements deletes the
 * required licenses and Build runs the callbacks with the build flag set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

[JsonObject(MemberSerialization.OptIn)]
public class Recipe
{
    /// <summary>
    /// Registry of registered recipes keyed by ID. The public constructor and the Registered setter
    /// write to it, ImportRecipes replaces it wholesale, and requirement lookups index it directly,
    /// so a requirement ID must be present here to resolve.
    /// </summary>
    public static SConcurrentDictionary<Guid, Recipe> Recipes = new SConcurrentDictionary<Guid, Recipe>();

    [JsonProperty]
    public Guid ID { get; private set; }

    [JsonProperty]
    public string Name { get; set; }

    [JsonProperty]
    public string Description { get; set; }

    [JsonProperty]
    public string Product { get; set; }

    [JsonProperty]
    public string Category { get; set; }

    [JsonProperty]
    public int Time { get; set; }

    [JsonProperty]
    public int Size { get; set; }

    [JsonProperty]
    public bool Buildable { get; set; }

    // list of pairs of recipe id and quantity
    [JsonProperty, JsonConverter(typeof(RequirementsConverter))]
    public List<(Guid, int)> Requirements { get; private set; }

    /// <summary>
    /// Each callback receives the computer, a flag that is true when actually building and false
    /// when only checking, the recipe ID and the product quantity; only the check in GetStatus uses
    /// its result.
    /// </summary>
    [JsonProperty, JsonConverter(typeof(CallbackConverter))]
    public List<Func<Computer, bool, Guid, int, bool>> Callbacks { get; private set; }

    /// <summary>
    /// Serialized like a stored flag but backed by membership in Recipes, so setting it needs ID to
    /// be assigned first; a duplicate ID replaces the earlier recipe.
    /// </summary>
    [JsonProperty]
    public bool Registered
    {
        get => Recipes.ContainsKey(ID);
        set
        {
            if (value == true)
            {
                Recipes[ID] = this;
            }
            else
            {
                Recipes.TryRemove(ID, out Recipe _);
            }
        }
    }

    public enum StatusType
    {
        Ready,
        InProgress,
        Built,
        Insufficient,
        NoSpace,
    }

    /// <summary>
    /// Keeps recipes where every requirement whose recipe is in the Source category has at least
    /// the required licenses and at least one. Recipes with no Source requirements pass, because
    /// All is true on an empty set. Example: needing 2 of a source while holding 1 license excludes
    /// the recipe.
    /// </summary>
    public static List<Recipe> GetSourcedRecipes(Computer computer)
    {
        List<Recipe> result = new List<Recipe>();

        foreach (Recipe recipe in Recipes.Values)
        {
            var reqs = recipe.GetAvailRequirements(computer);
            if (recipe.GetAvailRequirements(computer).Where(x => Recipes[x.Item1].Category == "Source").All(x => x.Item3 >= x.Item2 && x.Item3 > 0))
            {
                result.Add(recipe);
            }
        }
        return result;
    }

    /// <summary>
    /// Stores requirements as one string such as "&lt;guid&gt;.2,&lt;guid&gt;.5" instead of a JSON
    /// array.
    /// </summary>
    private class RequirementsConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            List<(Guid, int)> list = (List<(Guid, int)>)value;
            writer.WriteValue(RequirementsToStr(list));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            List<(Guid, int)> list = new List<(Guid, int)>();
            StrToRequirements((string)reader.Value, list);
            return list;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(List<Tuple<string, Type, int>>);
    }

    /// <summary>
    /// Stores callbacks as a comma-separated string of type and method names, which are rebuilt by
    /// reflection when read.
    /// </summary>
    private class CallbackConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            List<Func<Computer, bool, Guid, int, bool>> list = (List<Func<Computer, bool, Guid, int, bool>>)value;
            writer.WriteValue(CallbacksToStr(list));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var list = new List<Func<Computer, bool, Guid, int, bool>>();
            StrToCallbacks((string)reader.Value, list);
            return list;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(List<Func<Computer, bool, string, bool>>);
    }

    public static void ExportRecipes()
    {
        string path = System.IO.Path.Combine(UGame.DataPath, "Resources/Static", "Recipes.txt");
        File.WriteAllText(path, JsonConvert.SerializeObject(Recipes));
    }

    /// <summary>
    /// Replaces the registry object with the one deserialized from the Static/Recipes text asset,
    /// so that asset must exist in a Resources folder; ExportRecipes writes the Recipes.txt file it
    /// reads.
    /// </summary>
    public static void ImportRecipes()
    {
        TextAsset text = (TextAsset)Resources.Load("Static/Recipes");
        Recipes = JsonConvert.DeserializeObject<SConcurrentDictionary<Guid, Recipe>>(text.text);
    }

    public static string RequirementsToStr(List<(Guid, int)> requirements)
    {
        return string.Join(",", requirements.Select(x => $"{x.Item1}.{x.Item2}"));
    }

    public static void StrToRequirements(string requirementsStr, List<(Guid, int)> requirements)
    {
        requirements.Clear();
        // Trailing commas are trimmed first, so "<guid>.2," parses like "<guid>.2", and an empty
        // string yields an empty list.
        string[] splitStr = requirementsStr.TrimEnd(',').Split(',');
        if (splitStr.Length == 1 && splitStr[0] == "")
            return;

        foreach (string reqs in splitStr)
        {
            // Guid strings contain hyphens but no dots, so splitting on '.' gives exactly the ID
            // and the quantity.
            string[] reqSplitStr = reqs.Split('.');
            var id = Guid.Parse(reqSplitStr[0]);
            int quantity = int.Parse(reqSplitStr[1]);
            requirements.Add((id, quantity));
        }
    }

    public static string ProductsToStr(List<(Type, string, int)> products)
    {
        return string.Join(",", products.Select(x => $"{x.Item1}.{x.Item2}.{x.Item3}"));
    }

    public static void StrToProducts(string productsStr, List<(Type, string, int)> products)
    {
        products.Clear();
        string[] splitStr = productsStr.TrimEnd(',').Split(',');
        if (splitStr.Length == 1 && splitStr[0] == "")
            return;

        foreach (string prods in splitStr)
        {
            string[] prodSplitStr = prods.Split('.');
            // The type name can itself contain dots, so only the last two segments are taken as
            // name and quantity and the rest is rejoined. For example, "A.B.Name.3" gives type
            // A.B, name Name and quantity 3, which means a name must not contain a dot.
            // Type.GetType yields null for a name it cannot resolve.
            var objType = Type.GetType(string.Join(".", prodSplitStr.Take(prodSplitStr.Count() - 2)));
            string name = prodSplitStr[prodSplitStr.Count() - 2];
            int quantity = int.Parse(prodSplitStr[prodSplitStr.Count() - 1]);
            products.Add((objType, name, quantity));
        }
    }

    public static string CallbacksToStr(List<Func<Computer, bool, Guid, int, bool>> callbacks)
    {
        string result = "";
        foreach (var callback in callbacks)
        {
            // ReflectedType prints as the full type name, so each entry reads as the type's full
            // name, a dot, then the method name.
            result += $"{callback.Method.ReflectedType}.{callback.Method.Name},";
        }

        return result.TrimEnd(',');
    }

    public static void StrToCallbacks(string callbackStr, List<Func<Computer, bool, Guid, int, bool>> callbacks)
    {
        callbacks.Clear();
        var callbackNames = callbackStr.TrimEnd(',').Split(',');
        if (callbackNames[0] == "")
            return;

        foreach (string callbackName in callbackNames)
        {
            string[] splitStr = callbackName.Split('.');
            var type = Type.GetType(string.Join(".", splitStr.Take(splitStr.Count() - 1)));
            // The last dot separates the method name from the type name.
            System.Reflection.MethodInfo info = type.GetMethod(splitStr[splitStr.Count() - 1]);
            // CreateDelegate is given no target object, so the named method must bind directly to
            // the callback signature.
            callbacks.Add((Func<Computer, bool, Guid, int, bool>)Delegate.CreateDelegate(typeof(Func<Computer, bool, Guid, int, bool>), info));
        }
    }

    /// <summary>
    /// Creates a recipe with a fresh ID and registers it in Recipes straight away.
    /// </summary>
    public Recipe(string name)
    {
        ID = Guid.NewGuid();
        Name = name;
        InitProperties();
        Registered = true;
    }

    /// <summary>
    /// Sets only defaults: ID stays Guid.Empty and nothing is registered.
    /// </summary>
    Recipe()
    {
        InitProperties();
    }

    /// <summary>
    /// Product and Name are left unset, and GetProduct needs Product to hold at least one entry.
    /// </summary>
    void InitProperties()
    {
        Description = "";
        Category = "Unknown";
        Time = 0;
        Size = 0;
        Buildable = true;
        Requirements = new List<(Guid, int)>();
        Callbacks = new List<Func<Computer, bool, Guid, int, bool>>();
    }

    public override string ToString()
    {
        string result = $"ID: {ID}\n";
        result += $"Name: {Name}\n";
        result += $"Description: {Description}\n";
        result += $"Product: {Product}\n";
        result += $"Category: {Category}\n";
        result += $"Time: {Time}\n";
        result += $"Requirements: {RequirementsToStr(Requirements)}\n";
        result += $"Callbacks: {CallbacksToStr(Callbacks)}\n";
        return result;
    }

    // Consumes the required resources to build this recipe.
    public void ConsumeRequirements(Computer computer)
    {
        var reqs = GetAvailRequirements(computer);
        foreach ((Guid, int, int) req in reqs)
        {
            if (req.Item2 > 0)
            {
                Recipe r = Recipes[req.Item1];
                var prod = r.GetProduct();

                // The path is the product type's directory from UserFile plus the product name,
                // the same path GetAvailRequirements counts licenses at; requirements it skips for
                // a null directory are never consumed.
                string path = UserFile.GetProperties(prod.Item1).Item1 + "/" + prod.Item2;
                // we SHOULD have sufficient materials to do this
                // but if not, this does nothing and returns 0
                if (((VFS.File)computer.VFS.GetNode(path)).Licensed)
                {
                    computer.VFS.DeleteNode(path, req.Item2);
                }
            }
        }
    }

    // Call the handler functions
    public void Build(Computer computer)
    {
        var prod = GetProduct();
        foreach (var callback in Callbacks)
        {
            // The product quantity goes to every callback with the build flag set, and their
            // return values are ignored.
            callback(computer, true, ID, prod.Item3);
        }
    }

    // Determines state of this recipe based on provided computer
    public StatusType GetStatus(Computer computer)
    {
        var prod = GetProduct();

        // Check size first
        if (Size > computer.DiskFree)
            return StatusType.NoSpace;

        // Is it in progress?
        if (GetProgress(computer) > -1)
            return StatusType.InProgress;

        // Has it been built?
        bool canBuild = false;
        foreach (var callback in Callbacks)
        {
            // The || stops calling callbacks once one returns true. If no callback returns true,
            // including when Callbacks is empty, the recipe reports as Built.
            canBuild = canBuild || callback(computer, false, ID, prod.Item3);
        }
        if (!canBuild)
            return StatusType.Built;

        var sufficient = true;
        var reqs = GetAvailRequirements(computer);
        foreach (var req in reqs)
        {
            // A requirement needs at least one license even when its quantity is zero.
            sufficient &= req.Item3 >= req.Item2 && req.Item3 > 0;
        }
        if (!sufficient)
            return StatusType.Insufficient;

        return StatusType.Ready;
    }

    public int GetAdjustedTime(Computer computer)
    {
        // Decrease by 10% per unit of CPU
        float cpuTimeReduction = 1f - computer.Hardware["CPU"] * 0.1f;
        // Example: Time 200 with 5 CPU units gives a factor of 0.5 and a result of 100; the cast
        // truncates toward zero.
        return (int)(Time * cpuTimeReduction);
    }

    /// <summary>
    /// Any existing progress file, even one holding 0, counts as in progress in GetStatus; -1 means
    /// there is none.
    /// </summary>
    public int GetProgress(Computer computer)
    {
        var path = $"/System/Recipes/{ID}";
        if (!computer.VFS.ValidPath(path))
            return -1;
        return ((VFS.File)computer.VFS.GetNode(path)).GetValue<int>();
    }

    /// <summary>
    /// Writes the progress file that GetProgress reads and replaces any earlier value; the
    /// /System/Recipes directory must already exist.
    /// </summary>
    public void SetProgress(Computer computer, int amount)
    {
        var path = $"/System/Recipes";
        ((VFS.Directory)computer.VFS.GetNode(path)).AddFile(ID.ToString(), amount, overwrite: true);
    }

    /// <summary>
    /// Returns one tuple per resolvable requirement: the required recipe ID, the quantity needed
    /// and the licenses held, with 0 licenses when the product file is absent.
    /// </summary>
    public List<(Guid, int, int)> GetAvailRequirements(Computer computer)
    {
        var result = new List<(Guid, int, int)>();
        foreach ((Guid, int) pair in Requirements)
        {
            Recipe r = Recipes[pair.Item1];
            var prod = r.GetProduct();
            int licenses = 0;

            // get path of destination
            string path = UserFile.GetProperties(prod.Item1).Item1;
            // Requirements whose product type has no directory are left out of the result, so
            // GetStatus and ConsumeRequirements ignore them.
            if (path == null)
                continue;
            // check licenses we have in directory
            if (computer.VFS.ValidPath(path + "/" + prod.Item2))
            {
                licenses = ((VFS.File)computer.VFS.GetNode(path + "/" + prod.Item2)).Licenses;
            }
            result.Add((pair.Item1, pair.Item2, licenses));
        }
        return result;
    }

    // Check how many times this recipe has been built (1 if its a Module, more if its a resource)
    // Returns 0 if this recipe hasn't been built
    public int GetQuantityBuilt(Computer computer)
    {
        var prod = GetProduct();

        // IsSubclassOf is false for the base type itself, so a product typed exactly as BBS.Module
        // or Resource returns 0.
        if (prod.Item1.IsSubclassOf(typeof(BBS.Module)))
        {
            if (computer.BBS.Value.Modules.ContainsKey(prod.Item2))
            {
                return 1;
            }
        }

        if (prod.Item1.IsSubclassOf(typeof(Resource)))
        {
            string path = UserFile.GetProperties(prod.Item1).Item1;
            if (computer.VFS.ValidPath(path + "/" + prod.Item2))
            {
                return ((VFS.File)computer.VFS.GetNode(path + "/" + prod.Item2)).Licenses;
            }
        }

        return 0;
    }

    /// <summary>
    /// Parses Product on every call and returns its first entry; an empty Product string leaves no
    /// entry, and the index then throws.
    /// </summary>
    public (Type type, string name, int quantity) GetProduct()
    {
        var products = new List<(Type, string, int)>();
        StrToProducts(Product, products);
        return products[0];
    }
}
