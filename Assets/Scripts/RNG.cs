/*
 * Static random helpers that share one Random instance, created in the static constructor. They
 * produce random strings and pick one or several elements from any sequence; picks without
 * replacement re-draw until an element not yet picked comes up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class RNG
{
    public static Random Random;

    static RNG()
    {
        Random = new Random();
    }

    public static string RandomStr(int length)
    {
        string result = "";
        for (int i = 0; i < length; i++)
            result += ((char)Random.Next(48, 90)).ToString();
        return result;
    }

    public static Type RandomElement<Type>(this IEnumerable<Type> collection)
    {
        List<Type> list = collection.ToList();
        if (list.Count == 0)
            return default(Type);
        else
            return list[Random.Next(list.Count)];
    }

    public static List<Type> RandomElements<Type>(IEnumerable<Type> collection, int count, bool replace = false)
    {
        List<Type> result = new List<Type>();

        // Without replacement, asking for as many elements as there are distinct ones, or more,
        // returns every distinct element in source order instead of a random pick.
        if (collection.Count() == 0 || !replace && count >= collection.Distinct().Count())
        {
            return collection.Distinct().ToList();
        }

        for (int i = 0; i < count; i++)
        {
            while (true)
            {
                
                Type element = RandomElement(collection);
                if (replace || !result.Contains(element))
                {
                    result.Add(element);
                    break;
                }
            }
        }

        return result;
    }
}
