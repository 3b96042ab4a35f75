/*
 * Declares an empty GuideManager class with no fields or methods.
 */
using System.Runtime.CompilerServices;
using R3;
using UnityEngine;

namespace Tutorial
{
    public class GuideManager
    {
    }
}
