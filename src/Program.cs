using System;
using System.IO;
using System.Collections.Generic;

using Newtonsoft.Json;
using System.CommandLine.DragonFruit;

//==================================================================
// Project: makeTextureSets
// File: Program.cs

namespace makeTextureSets
{
    //===============================================================
    // Program
    // Top level class. Contains nearly all entrypoint functions/ workflow.
    //===============================================================
    class Program
    {
        public class ImageFileInfoEntry
        {
            public string mRelativePathAndBasename;
            public string mRelativePath;
            public string mBaseName;
            public string mExtension;

            public ImageFileInfoEntry(FileInfo file, DirectoryInfo rootDir )
            {
                mExtension = file.Extension;
                // Passing null to ChangeExtension removes the extension, so files that differ only
                // in extension share one relative name, which is how duplicates are found.
                string filenameWithoutExtension = Path.ChangeExtension(file.FullName, null );
                mRelativePathAndBasename = Path.GetRelativePath( rootDir.FullName, filenameWithoutExtension );
                mRelativePath = Path.GetDirectoryName( mRelativePathAndBasename );
                mBaseName = Path.GetFileName( filenameWithoutExtension );
            }

        };

        private class ImageLayerInfo
        {
            public string mLayerName;
            public List<string> mLayerSuffixes;

            public ImageLayerInfo(string name, List<string> suffixes)
            {
                mLayerName = name;
                mLayerSuffixes = suffixes;
            }

            /// <summary>
            /// Suffixes are tried in list order and the first match wins; on failure baseName is
            /// left as the whole input, so callers always get a usable key.
            /// </summary>
            public bool isLayer(string resourceNameWithoutExtension, ref string baseName)
            {
                // default/ failed baseName is the full name
                baseName = resourceNameWithoutExtension;

                // go through the suffexes for named layers until we find a match, or run out
                foreach( string s in mLayerSuffixes )
                {
                    if( resourceNameWithoutExtension.EndsWith( s ) )
                    {
                        baseName = resourceNameWithoutExtension.Substring(0, resourceNameWithoutExtension.Length - s.Length);
                        return true;
                    }
                }

                // failed to find a named layer ending
                return false;
            }
        };


        //===========================================================
        // Bundle
        // Hold one full texture set definition
        //===========================================================
        private class Bundle
        {
            public string mBasename;
            public Dictionary<string,string> mLayers;

            public Bundle( string baseName )
            {
                mBasename = baseName;
                mLayers = new Dictionary<string, string>();
            }

            public void addLayer( string layer, string filename )
            {
                // clean up the filename
                // Backslashes become forward slashes so the JSON holds the same separator on every
                // platform.
                filename = filename.Replace('\\', '/');

                // stash it
                mLayers.Add( layer, filename );
            }

            private class _BundleOut
            {
                [JsonProperty("format_version")] public string  version    { get; set; }
                [JsonProperty("minecraft:texture_set")] public Dictionary<string,string> textureSet  { get; set; }
            };
            /// <summary>
            /// Returns false and leaves an existing file untouched; only a newly written file
            /// counts as true.
            /// </summary>
            public bool writeJson( DirectoryInfo rootDir )
            {
                // Prepare Json file content
                _BundleOut bundleOut = new _BundleOut();
                    bundleOut.version      = "1.16.100";
                    bundleOut.textureSet   = mLayers;

                 // The set is written beside its images, since mBasename holds the relative path
                 // and base name.
                 string outputFileName = string.Format("{0}/{1}.texture_set.json", rootDir.FullName, mBasename );

                if( File.Exists( outputFileName ) )
                {
                    LOG(string.Format("texture_set for {0} already exists. Leaving it as is!", mBasename ) );
                    return false;
                }

                DEVLOG(string.Format(" - Writing JSON for '{0}'", mBasename) );
                string json = JsonConvert.SerializeObject(bundleOut, Formatting.Indented);
                using (StreamWriter sw = new StreamWriter(outputFileName))
                {
                    sw.WriteLine(json);
                }

                return true;
            }
        };


        //===========================================================
        // BundleList
        // Hold all the Bundles defined in a texture set.
        //===========================================================
        private class BundleList
        {
            public Dictionary<string, Bundle> mBundleList;

            public BundleList()
            {
                mBundleList = new Dictionary<string, Bundle>();
            }

            //-------------------------------------------------------
            // buildBundleList
            // Build a list of texture set definitions, given a list
            // of discovered image files.
            public bool buildBundleList(List<ImageFileInfoEntry> discoveredImages)
            {
                bool bWasNoErrors = true;
                DEVLOG(string.Format(" - Generating textureset list"));

                // create list of all the bundles we come across
                for (int index = 0; index < discoveredImages.Count; index++)
                {
                    ImageFileInfoEntry imageFile = discoveredImages[index];
                    string resourceName = imageFile.mRelativePathAndBasename;
                    var baseName = string.Empty;
                    var layerType = string.Empty;

                    // determine layer type (or not)
                    foreach (ImageLayerInfo layer in mImageLayerDescriptions)
                    {
                        if( layer.isLayer( resourceName, ref baseName ) )
                        {
                            layerType = layer.mLayerName;
                            break;
                        }
                    }

                    // base name determines a bundle, so find or create that
                    if (false == this.mBundleList.TryGetValue(baseName, out Bundle bundle))
                    {
                        if (layerType != string.Empty)
                        {
                            // verify that for a normal layer, we can find a color layer
                            bool bLayerVerified = true;

                            // there's a normal map, let's verify we have a color file for it
                            if (resourceName.EndsWith("normal") == false)
                            {
                                // any other layer without an existing bundle has no color texture
                                bLayerVerified = false;
                            }
                            // This is a normal texture, verify if the next file in our list indeed has the same base name and it's not for a different layer (like Blaze_emissive_normal.png)
                            else if (index < discoveredImages.Count - 1)
                            {
                                ImageFileInfoEntry image2 = discoveredImages[index + 1];
                                // The next entry is checked only when it is not a variant of this
                                // normal file but still starts with baseName plus an underscore;
                                // because the list is sorted, related files sit next to each
                                // other.
                                if (image2.mRelativePathAndBasename.Contains(resourceName) == false && image2.mRelativePathAndBasename.Contains(baseName + "_"))
                                {
                                    // Look for a layer ending in the name.
                                    string s = image2.mRelativePathAndBasename.Substring(baseName.Length);

                                    // The next file in the list is not our normal texture, and it comes from the same file, so it might be a different type of normal texture
                                    foreach (ImageLayerInfo layer in mImageLayerDescriptions)
                                    {
                                        if( layer.mLayerSuffixes.Contains( s ) )
                                        {
                                            // found it, so this isn't verifiable layer
                                            bLayerVerified = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            if( false == bLayerVerified )
                            {
                                // no color layer, so give an error message
                                LOG(string.Format("Missing color texture: {0}. Provide a color texture to fix this, then run this conversion tool again.", baseName));
                                bWasNoErrors = false;

                                // start, and stash, this missing bundle
                                bundle = new Bundle(baseName);
                                // The missing-color bundle is still stored so later layers with
                                // the same base name join it rather than each raising its own
                                // error.
                                mBundleList[baseName] = bundle;

                                // stash this layer for completeness
                                bundle.addLayer(layerType, imageFile.mBaseName);

                                // process the next image
                                continue;
                            }
                        }

                        // store bundle under new resource name
                        bundle = new Bundle(imageFile.mRelativePathAndBasename);
                        this.mBundleList[imageFile.mRelativePathAndBasename] = bundle;

                        // this is the first texture for this bundle, so it's always the color texture
                        bundle.addLayer("color", imageFile.mBaseName);
                    }
                    else
                    {
                        // texture is missing a suffix, but a bundle for it already exists
                        if (layerType == string.Empty)
                        {
                            LOG(string.Format("Unexpected texture '{0}'", imageFile.mRelativePathAndBasename));
                            bWasNoErrors = false;
                        }
                        else
                        {
                            // apply suffix to layer type and then associate file with that layer
                            bundle.addLayer(layerType, imageFile.mBaseName);
                        }
                    }
                }

                return bWasNoErrors;
            }

            //-------------------------------------------------------
            // writeBundles
            // go through the bundle list, and write a JSON file for
            // each discovered texture bundle.
            public void writeBundles( DirectoryInfo rootDir )
            {
                LOG(string.Format(" - Writing texture_set.json files in {0}", rootDir.FullName));

                int iWrittenBundleCount = 0;
                foreach (KeyValuePair<string, Bundle> pairs in mBundleList)
                {
                    // note a lonely, color-only texture.
                    if( pairs.Value.mLayers.Count == 1 )
                    {
                        DEVLOG(string.Format("found only color layer for {0}", pairs.Key) );
                    }

                    if( pairs.Value.writeJson( rootDir ) )
                        iWrittenBundleCount++;
                }

                LOG(string.Format(" - Wrote {0} texture_set.json files", iWrittenBundleCount));
            }
        };


        //-----------------------------------------
        // Program Options
        static bool mVerboseMode     = false;
        static bool mCleanTextureSets = false;

        static DirectoryInfo mRootDir = null;   // resource pack's text folder

        // list of image extensions we search for at the moment
        private static string[] mImageExtensions =
        {
            ".tga",
            ".png",
            ".jpg",
            ".jpeg"
        };

        //-----------------------------------------
        // mImageLayerDescriptions holds all the layer types we'll parse for, 
        // and the attached suffixes that we expect to identify the differnet layers
        private static List<ImageLayerInfo> mImageLayerDescriptions;

        /// <summary>
        /// Asks for Enter through exit() before quitting with -1, so nothing after a call to this
        /// runs.
        /// </summary>
        private static void ERROR(string message )
        {
            Console.WriteLine( message );
            exit();
            Environment.Exit(-1);
        }

        private static void LOG(string message)
        {
            Console.WriteLine("  " + message );
        }

        private static void DEVLOG(string message)
        {
            if( mVerboseMode )
                Console.WriteLine("  " + message );
        }

        /// <summary>
        /// Layer order matters, because buildBundleList uses the first description whose suffix
        /// matches.
        /// </summary>
        private static void buildImageLayerDescriptions()
        {
            mImageLayerDescriptions = new List<ImageLayerInfo>();
            mImageLayerDescriptions.Add( new ImageLayerInfo("metalness_emissive_roughness", new List<string> {"_mer"}) );
            mImageLayerDescriptions.Add( new ImageLayerInfo("normal",                       new List<string> {"_normal"}) );
        }

        //===========================================================
        // validateAndBuildTextureFolderList
        // Checks for a manifest.json, and a textures folder.
        // also adds subpacks/*/textures if it finds them.
        // returns a list of of valid texture roots to process.
        private static List<DirectoryInfo> validateAndBuildTextureFolderList(DirectoryInfo diRoot)
        {
            List<DirectoryInfo> directoryList = new List<DirectoryInfo>();

            // check for a valid manifest.json
            if( false == File.Exists( diRoot.FullName + "/manifest.json") )
            {
                ERROR("No manifest.json found - is this really a resource pack root?");
            }
            DEVLOG(string.Format("found 'manifest.json'") );

            // check for a texture folder
            DirectoryInfo diTextures = new DirectoryInfo(diRoot.FullName + "/textures");
            if( false == diTextures.Exists )
            {
                ERROR("No /textures folder exists -- so there's nothing to do");
            }
            DEVLOG(string.Format("found './textures' folder" ));
            // stash it
            directoryList.Add( diTextures );

            /////////////////////////////////////////////////
            // check for sub-packs
            DirectoryInfo subpacksDir = new DirectoryInfo(diRoot.FullName + "/subpacks");
            if( subpacksDir.Exists )
            {
                DEVLOG(string.Format("checking for subpacks"));

                // Only direct children of subpacks are checked, and a subpack without a textures
                // folder is skipped without a message.
                foreach( DirectoryInfo diSubpack in subpacksDir.GetDirectories("*", SearchOption.TopDirectoryOnly) )
                {
                    // check for a texture folder
                    DirectoryInfo diSubTextures = new DirectoryInfo(diSubpack.FullName + "/textures");
                    if (diSubTextures.Exists)
                    {
                        DEVLOG(string.Format(" - found subpack '{0}'", diSubpack.Name ));
                        // stash it
                        directoryList.Add( diSubTextures );
                    }
                }                
            }

            return directoryList;
        }


        //===========================================================
        // cleanTextureSets
        // Delete the texture_set.json files, so we can recreate them
        private static void cleanTextureSets(DirectoryInfo rootDir)
        {
            LOG(string.Format("Cleaning old textureset files from '{0}'", rootDir.FullName));

            int deleteDone = 0;
            int deleteFail = 0;
            // A failed delete is counted and logged, and the loop carries on with the remaining
            // files.
            foreach (FileInfo file in rootDir.GetFiles("*.texture_set.json", SearchOption.AllDirectories) )
            {
                try
                {
                    file.Delete();
                    DEVLOG(string.Format("   - removed '{0}'", file.Name));
                    deleteDone++;
                }
                catch (Exception e)
                {
                    LOG(string.Format("   - failed to clean '{0}' because '{1}'", file.Name, e.Message));
                    deleteFail++;
                }
            }

            LOG(string.Format(" - Removed {0} files, failed {1}", deleteDone, deleteFail));
        }

        //===========================================================
        // discoverImages
        // Removed duplicate images, or images that the duplicates
        // depend on in a priority system.
        // Outputs the useful images in /imageList/
        private static void discoverImages(DirectoryInfo rootDir, ref List<ImageFileInfoEntry> imageList)
        {
            DEVLOG(string.Format("Discovering image files in '{0}'", rootDir.FullName));
            // The list is cleared first, so a reused list never keeps images from an earlier
            // folder.
            imageList.Clear();

            // keep track of image files we ignore
            List<string> discardedFilenames = new List<string>();

            // find relevant image files
            foreach (FileInfo file in rootDir.GetFiles("*", SearchOption.AllDirectories) )
            {
                for( int iImageExtension = 0; iImageExtension < mImageExtensions.Length; ++iImageExtension )
                {
                    string extension = mImageExtensions[iImageExtension];
                    // is this a file extension we care about?
                    if( file.Extension == extension )
                    {
                        // got one. Stash it's relative name
                        ImageFileInfoEntry newEntry = new ImageFileInfoEntry( file, rootDir );

                        // Now compare it against known files so far to check for duplicates
                        ImageFileInfoEntry prevEntry = imageList.Find(entry => entry.mRelativePathAndBasename == newEntry.mRelativePathAndBasename 
                        );

                        // if we didn't find a previous one (no duplicate) then stash the image and go to the next file
                        if( prevEntry == null )
                        {
                            imageList.Add(newEntry);
                            DEVLOG(string.Format("   - found '{0}'", newEntry.mRelativePathAndBasename ) );
                        }
                        else
                        {
                            // found a duplicate image. The first found must be the "most important" one (we expect based on our ordering to have this be tga first)

                            // Load up to figure out which is highest priority
                            int prevExtPriority = Array.FindIndex(mImageExtensions, (ext) => ext == prevEntry.mExtension );

                            // if the new one is "more important", then switch around
                            if( iImageExtension < prevExtPriority )
                            {
                                // Only the extensions are swapped, so the entry already in the
                                // list keeps its place and takes the better extension, while
                                // newEntry now names the file to discard.
                                newEntry.mExtension = prevEntry.mExtension;
                                prevEntry.mExtension = extension;
                            }

                            // discard what's left - ie. the duplicate file - to adhere to a deterministic "more important file type" policy
                            discardedFilenames.Add( newEntry.mRelativePathAndBasename + newEntry.mExtension );
                        }

                        // done
                        break;
                    }
                }
            }

            // some stats
            LOG(string.Format(" - Discovered {0} image files", imageList.Count) );
            if( discardedFilenames.Count > 0 )
            {
                LOG(string.Format(" - Discovered {0} duplicate image files. These are the list of files that will be ignored:", discardedFilenames.Count ) );
                foreach( string filename in discardedFilenames )
                {
                    LOG(string.Format("     - {0}", filename));
                }
            }

            // sort alphabetically, so we can do our own necessary ordering and grouping
            imageList.Sort( (A, B) => A.mRelativePathAndBasename.CompareTo( B.mRelativePathAndBasename ) );
        }

        //===========================================================
        // writeTexturesList
        // Dump the texture_set.json list for RP settings manager.
        private static void writeTexturesList(DirectoryInfo rootDir, BundleList bundleList)
        {
            List<string> outputList = new List<string>();

            // write a list of the textures
            foreach (KeyValuePair<string, Bundle> pairs in bundleList.mBundleList)
            {
                string name = pairs.Key;
                // Keys are relative to the textures folder, so the prefix with forward slashes
                // gives a path from the pack root, e.g. "blocks\stone" becomes
                // "textures/blocks/stone".
                outputList.Add("textures/" + name.Replace('\\', '/'));
            }

            // save it
            string outPath = string.Format("{0}/textures_list.json", rootDir.FullName);
            LOG(string.Format(" - Writing 'textures_list.json'in {0}", outPath));

            string json = JsonConvert.SerializeObject(outputList, Formatting.Indented);
            using (StreamWriter sw = new StreamWriter(outPath))
            {
                sw.WriteLine(json);
            }
        }

        //===========================================================
        // Exit
        public static void exit()
        {
            Console.WriteLine("Press enter to close this window. . .");
            Console.ReadLine();
        }

        //===========================================================
        // program toplevel entrypoint
        static int Main( string root = "", bool verbose = false, bool clean = false )
        {
            mVerboseMode = verbose;
            mCleanTextureSets = clean;

            // set rootDir to root passed in, or the current working directory, if not
            mRootDir = new DirectoryInfo(( 0 == root.Length ) ? Directory.GetCurrentDirectory() : root);

            // prepare our image layer descriptions
            buildImageLayerDescriptions();

            // find all the folders etc
            List<DirectoryInfo> textureFolderList = validateAndBuildTextureFolderList(mRootDir);

            // set up the main processing loop
            bool bWasNoErrors = true;
            // Entries are added in the same order as textureFolderList, so the write loop can pair
            // them by index.
            List<BundleList> textureSetList = new List<BundleList>(textureFolderList.Count);

            foreach( DirectoryInfo currentDir in textureFolderList )
            {
                DEVLOG(string.Format("Processing (sub)pack root '{0}'", currentDir.Name) );

                // find images
                List<ImageFileInfoEntry> discoveredImages = new List<ImageFileInfoEntry>();
                discoverImages(currentDir, ref discoveredImages);

                // create the list of bundles
                BundleList bundleList = new BundleList();
                // Every folder is scanned before any error check, so all missing color textures
                // are reported in one run.
                bWasNoErrors &= bundleList.buildBundleList(discoveredImages);

                // stash it for later writing
                textureSetList.Add( bundleList );
            }

            // before actually wrinting anything, report any errors and stop, if present;
            if (false == bWasNoErrors)
            {
                ERROR("MakeTextureSets: Failed due to errors");
            }

            // clean textures sets if requested
            if ( mCleanTextureSets )
            {
                // Cleaning covers the whole pack root, including subpacks, and runs before
                // writing, so the files it removes are written again instead of being skipped as
                // already existing.
                cleanTextureSets(mRootDir);
            }

            // write out the output files, per texture pack root
            for( int listIndex = 0; listIndex < textureFolderList.Count; listIndex++ )
            {
                DirectoryInfo textureRoot = textureFolderList[ listIndex ];
                BundleList bundleList = textureSetList[ listIndex ];

                bundleList.writeBundles(textureRoot);
                writeTexturesList(textureRoot, bundleList);
            }

            // done
            exit();
            return 0;
        }
    }
}
