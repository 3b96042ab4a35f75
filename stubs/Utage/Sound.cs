// Stand-in for Utage (visual-novel engine): sound manager, sound groups and their volumes; no sound plays.
using System.Collections.Generic;
using UnityEngine;

namespace Utage
{
    public interface SoundManagerSystemInterface
    {
    }

    public class SoundGroup : MonoBehaviour
    {
        public float MasterVolume { get; set; } = 1f;
        public float GroupVolume { get; set; } = 1f;
        public float CurrentGroupVolume { get; set; } = 1f;
        public float GroupVolumeFadeTime { get; set; } = 1f;
    }

    public class SoundManagerSystem : SoundManagerSystemInterface
    {
        private readonly SoundManager manager;
        private readonly Dictionary<string, SoundGroup> groups = new Dictionary<string, SoundGroup>();

        internal SoundManagerSystem(SoundManager manager)
        {
            this.manager = manager;
        }

        public SoundGroup GetGroup(string groupName)
        {
            return groups.TryGetValue(groupName, out var group) && group ? group : null;
        }

        // Registers the group (found under the sound manager by name, or created there) and sets its master volume.
        public void SetMasterVolume(string groupName, float volume)
        {
            var group = GetGroup(groupName);
            if (!group && manager)
            {
                var child = manager.transform.Find(groupName);
                if (!child)
                {
                    var go = new GameObject(groupName);
                    go.transform.SetParent(manager.transform, false);
                    child = go.transform;
                }
                group = child.GetComponent<SoundGroup>();
                if (!group) group = child.gameObject.AddComponent<SoundGroup>();
                groups[groupName] = group;
            }
            if (group) group.MasterVolume = volume;
        }
    }

    public class SoundManager : MonoBehaviour
    {
        private SoundManagerSystem system;

        public SoundManagerSystemInterface System => system ??= new SoundManagerSystem(this);

        public bool IsPlayingBgm { get; private set; }

        /// <summary>
        /// fadeTime is ignored and IsPlayingBgm turns false at once, whereas Utage's StopBgm fades
        /// the music out over fadeTime before stopping it.
        /// </summary>
        public void StopBgm(float fadeTime)
        {
            IsPlayingBgm = false;
        }
    }

    public abstract class LanguageManagerBase : ScriptableObject
    {
        private static LanguageManagerBase instance;
        private readonly List<string> languages = new List<string>();
        private string currentLanguage;

        // The project's language manager, created on first use; its languages come from content/Utage/Languages.txt.
        public static LanguageManagerBase Instance
        {
            get
            {
                if (!instance)
                {
                    instance = CreateInstance<LanguageManager>();
                    string file = ContentStore.FindFile("Utage/Languages");
                    if (file != null)
                        foreach (string line in System.IO.File.ReadAllLines(file))
                            if (line.Trim().Length > 0) instance.languages.Add(line.Trim());
                }
                return instance;
            }
        }

        public List<string> Languages => languages;

        public string CurrentLanguage
        {
            get => currentLanguage ?? (languages.Count > 0 ? languages[0] : string.Empty);
            set => currentLanguage = value;
        }
    }

    public class LanguageManager : LanguageManagerBase
    {
    }
}
