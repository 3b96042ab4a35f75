/*
 * Treats a recipe as executable only when its result key ID is non-empty and not "None", and maps
 * other recipes to null.
 */
namespace Items.Craft
{
public static class RecipeRuntimePolicy
{
    public static bool IsExecutable(Recipe recipe)
    {
        var resultKey = recipe?.Result?.Key?.GetID();
        return !string.IsNullOrEmpty(resultKey) && resultKey != "None";
    }

    public static Recipe NormalizeForRuntime(Recipe recipe)
    {
        return IsExecutable(recipe) ? recipe : null;
    }
}
}
