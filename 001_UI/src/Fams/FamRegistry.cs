/*
 * Builds static lookup tables by reflection on the first use of the class. For each FamType it
 * finds the object, parameter and catalyst-equipment types by name, and it maps Fam-type tags from
 * TagDB to FamType values. The static constructor fills the type tables first and then the tag
 * table, before any member is read. GetTagForFamType answers only from that tag table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Items.Tag;

namespace Fams
{
    public static class FamRegistry
    {
        /// <summary>
        /// Either type in a value may be null when no class with the expected name exists.
        /// </summary>
        public static Dictionary<FamType, (Type Object, Type Param)> Map { get; private set; } = new Dictionary<FamType, (Type, Type)>();
        
        public static Dictionary<FamType, Type> FamTypeToCatalystMap{ get; private set; } = new Dictionary<FamType, Type>();
        
        public static Dictionary<FamType, string> FamTypeToTagMap { get; private set; } = new Dictionary<FamType, string>();
        
        
        
        
        /// <summary>
        /// 静的コンストラクタ - 全ての型を自動登録
        /// </summary>
        static FamRegistry()
        {
            // An exception thrown here surfaces as a TypeInitializationException, and the class
            // stays unusable for the rest of the run.
            RegisterAllFamTypes();
            RegisterTagMappings();
        }
        
        /// <summary>
        /// Fam関連の全ての型を自動発見して登録
        /// </summary>
        private static void RegisterAllFamTypes()
        {
            var assembly = Assembly.GetExecutingAssembly();
            
            // 各FamTypeに対して適切な型を見つけて登録
            foreach (FamType famType in Enum.GetValues(typeof(FamType)))
            {
                // None gets no entry in Map or FamTypeToCatalystMap.
                if (famType == FamType.None) continue;
                
                var famTypeName = famType.ToString();

                // パラメータ型を検索
                var paramTypeName = $"{famTypeName}Param";
                // For Worker this looks for a type whose name ends with WorkerParam, and a null
                // result is stored as is.
                var paramType = FindTypeBySuffix(assembly, paramTypeName);

                // オブジェクト型を検索
                var objectTypeName = $"{famTypeName}Object";
                var objectType = FindTypeBySuffix(assembly, objectTypeName);

                // パラメータマップに登録
                Map[famType] = (objectType, paramType);

                // カタリストマップに登録
                var catalystTypeName = $"{famTypeName}CatalystEquip";
                var catalystType = FindTypeBySuffix(assembly, catalystTypeName);
                FamTypeToCatalystMap[famType] = catalystType;
            }
        }

        /// <summary>
        /// 型名のサフィックスで型を検索
        /// </summary>
        /// <param name="assembly">アセンブリ</param>
        /// <param name="suffix">サフィックス</param>
        /// <returns>見つかった型</returns>
        private static Type FindTypeBySuffix(Assembly assembly, string suffix)
        {
            // Scans every type in the assembly on each call, which is three scans per FamType. The
            // first name in GetTypes order that ends with the suffix wins, so a name such as
            // AnyWorkerParam would also match Worker.
            return assembly.GetTypes().FirstOrDefault(t => t.Name.EndsWith(suffix));
        }

        /// <summary>
        /// ItemTagとFamTypeのマッピングを登録
        /// </summary>
        private static void RegisterTagMappings()
        {
            var allTags = TagDB.GetAll();
            foreach (var tag in allTags)
            {
                if (tag.type == ItemTag.Type.Fam)
                {
                    var tagID = tag.GetTagID();
                    
                    // FamTypeのenum値と名前を比較して一致するものを探す
                    var matchingFamType = Enum.GetValues(typeof(FamType))
                        .Cast<FamType>()
                        .FirstOrDefault(f => f.ToString().Equals(tagID, StringComparison.OrdinalIgnoreCase));
                    
                    // Tags that resolve to None are not stored. A later tag that resolves to the
                    // same FamType overwrites the earlier one.
                    if (matchingFamType != FamType.None)
                    {
                        FamTypeToTagMap[matchingFamType] = tagID;
                    }
                }
            }
        }

        /// <summary>
        /// FamTypeからタグを取得
        /// </summary>
        /// <param name="famType">Fam種別</param>
        /// <returns>タグID</returns>
        public static string GetTagForFamType(FamType famType)
        {
            // Unlike the FamTypes lookups, a missing mapping throws KeyNotFoundException instead
            // of returning a default.
            if (FamTypeToTagMap.TryGetValue(famType, out var tag))
            {
                return tag;
            }
            
            throw new KeyNotFoundException($"Tag mapping not found for FamType: {famType}");
        }
    }
}
