// Test helpers shared by the job tests: awaiting a UniTask by stepping the frame loop, wiring a scene
// component's empty serialized engine references as the scene asset would, and setting a serialized field.
using System.Reflection;
using Cysharp.Threading.Tasks;
using GameState;
using UnityEngine;

namespace Game.Tests
{
    internal static class TestFrames
    {
        internal static T Await<T>(UniTask<T> task)
        {
            for (var i = 0; i < 200 && task.Status == UniTaskStatus.Pending; i++) EngineLoop.Step();
            return task.GetAwaiter().GetResult();
        }

        internal static void Await(UniTask task)
        {
            for (var i = 0; i < 200 && task.Status == UniTaskStatus.Pending; i++) EngineLoop.Step();
            task.GetAwaiter().GetResult();
        }

        // Wires a scene component's empty [SerializeField] engine references (texts, images, canvas groups,
        // layout groups, game objects) with fresh objects, as the scene asset would.
        internal static T Wire<T>(T component) where T : Component
        {
            for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public |
                             BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(component) != null) continue;
                    if (field.FieldType == typeof(GameObject))
                        field.SetValue(component, new GameObject(field.Name));
                    else if (typeof(Component).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract &&
                             field.FieldType.Assembly != typeof(GameStateManager).Assembly)
                    {
                        var child = new GameObject(field.Name);
                        child.transform.SetParent(component.transform);
                        field.SetValue(component, child.AddComponent(field.FieldType));
                    }
                }
            }
            return component;
        }

        // Sets a field the scene would set, declared on the object's type or one of its base types.
        internal static void SetField(object target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public |
                                                BindingFlags.DeclaredOnly);
                if (field == null) continue;
                field.SetValue(target, value);
                return;
            }
            throw new System.MissingFieldException(target.GetType().Name, name);
        }
    }
}
