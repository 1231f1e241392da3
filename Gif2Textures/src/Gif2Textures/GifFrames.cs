using System.IO;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;
using System.Collections.Generic;

namespace Gif2Textures
{
    /// <summary>
    /// Gif frames loaded as textures. Memory is not managed by the GC.
    /// Please call Dispose manually to destroy all textures.
    /// </summary>
    public class GifFrames : System.IDisposable
    {
        /// <summary>
        /// The config that is used to control how to load gif.
        /// </summary>
        [System.Serializable]
        public class Config
        {
            /// <summary>
            /// If enabled, all frames will be loaded into one atlas texture, otherwise a separate texture will be created for each frame.
            /// Take loading speed into account when disabled.
            /// It works only if the maxAtlasSize is greater than 0.
            /// </summary>
            public bool EnableAtlas = true;
            /// <summary>
            /// Limit the max size of texture generated when atlas is enabled.
            /// Set no limit if maxAtlasSize is 0 or smaller than 0.
            /// </summary>
            public int MaxTextureSize = 2048;
            /// <summary>
            /// Limit the max count of generated textures, max texture size will be auto-adjusted if there are too many frames.
            /// Set no limit if EnableAtlas is false or ShrinkFrameToFitTexture is false or MaxAtlasSize is 0 or smaller than 0.
            /// </summary>
            public int MaxTextureCount = int.MaxValue;
            /// <summary>
            /// If enabled, shrink every frame's size proportionally to make the whole atlas fit in maxTextureSize.
            /// It may loss some details if there are many frames.
            /// Shrink nothing if the atlas is smaller than maxAtlasSize.
            /// Available only when EnableAtlas is true.
            /// </summary>
            public bool ShrinkFrameToFitTexture;
            /// <summary>
            /// Enable mipmap of generated textures.
            /// </summary>
            public bool TextureMipmap;
            /// <summary>
            /// If set, the generated textures will be saved to this path, and they will be used in a later loading instead of reading the gif again to improve loading speed.
            /// It creates the folder with a json file and several texture files.
            /// </summary>
            public string CacheTextureToPath;
            /// <summary>
            /// If EnableAtlas is true, exclude the first frame from the atlas textures.
            /// That means the first frame will be created into a separate texture if it exists.
            /// Available only when EnableAtlas is true.
            /// </summary>
            public bool ExcludeFirstFrameFromAtlas = true;
        }

        /// <summary>
        /// Indicates the state of GifFrame.
        /// </summary>
        public enum LoadingState
        {
            /// <summary>
            /// The loading failed or no loading is called yet.
            /// </summary>
            FAILED,
            /// <summary>
            /// The loading is done successfully, and it is ready to produce frames with GetNextFrame.
            /// </summary>
            SUCCEED,
            /// <summary>
            /// Idle state after initialization.
            /// </summary>
            IDLE,
            /// <summary>
            /// The loading is still in progress.
            /// </summary>
            IN_PROGRESS,
        }

        private readonly List<Texture2D> m_Textures = new List<Texture2D>();
        private int m_NextIndex = 0;
        [SerializeField]
        private Frame[] m_Frames = null;
        [SerializeField]
        private Vector2Int[] m_TextureSizes = null;
        [SerializeField]
        private int m_FrameWidth = 0;
        [SerializeField]
        private int m_FrameHeight = 0;

        private Stream m_Stream;
        private string m_StreamHash;
        private readonly Queue<TextureColors> m_ColorList = new Queue<TextureColors>();
        [SerializeField]
        private GifFrames.Config m_Config;
        private LoadingState m_CurrentLoadingState = LoadingState.IDLE;
        private float m_LoadingProgress = -1;

        private bool m_ClearTexturesSignal;
        private Thread m_Thread;

        /// <summary>
        /// Destroy all textures in an editor-compatible way
        /// </summary>
        public void Dispose()
        {
            foreach (var t in m_Textures)
            {
                // Object.Destroy is not allowed outside play mode, so DestroyImmediate is used
                // there.
                if (Application.isPlaying)
                {
                    Object.Destroy(t);
                }
                else
                {
                    Object.DestroyImmediate(t);
                }
            }
            m_Textures.Clear();
        }

        /// <summary>
        /// Load gif frames. This function blocks until loading is done.
        /// </summary>
        /// <param name="stream">The gif stream.</param>
        /// <param name="maxAtlasSize">The gif frames are loaded into one atlas texture. This param indicates the max size of the atlas texture. Set no limit if it is not greater than 0.</param>
        /// <returns>Return the loading state.</returns>
        [System.Obsolete("This is deprecated. Please use the Load function with parameter Config.")]
        public LoadingState Load(Stream stream, int maxAtlasSize = 2048)
        {
            // The legacy parameter maps onto a Config: a size of zero or less disables the atlas,
            // and no shrinking or count limit applies.
            var config = new Config
            {
                EnableAtlas = maxAtlasSize > 0,
                MaxTextureSize = maxAtlasSize,
                ShrinkFrameToFitTexture = false,
                MaxTextureCount = int.MaxValue,
            };
            return Load(stream, config);
        }

        private void LoadInternal()
        {
            m_LoadingProgress = 0;
            if (!TryLoadFromCache())
            {
                LoadFromGIF();
            }
            m_LoadingProgress = 1;
        }

        private bool TryLoadFromCache()
        {
            bool enableAtlas;
            bool shrinkFrame;
            int maxTextureSize;
            int maxTextureCount;
            bool excludeFirstFrame;
            bool textureMipmap;
            string cacheTexturePath;

            lock (m_Config)
            {
                enableAtlas = m_Config.EnableAtlas;
                shrinkFrame = m_Config.ShrinkFrameToFitTexture;
                maxTextureSize = m_Config.MaxTextureSize;
                maxTextureCount = m_Config.MaxTextureCount;
                excludeFirstFrame = m_Config.ExcludeFirstFrameFromAtlas;
                textureMipmap = m_Config.TextureMipmap;
                cacheTexturePath = m_Config.CacheTextureToPath;
            }

            if (string.IsNullOrEmpty(cacheTexturePath))
            {
                return false;
            }

            using (var md5 = MD5.Create())
            {
                // The stream is locked because this runs on the loader thread during LoadAsync.
                lock (m_Stream)
                {
                    // The MD5 of the whole stream, as hex without dashes, names the cache files.
                    // The stream is rewound afterwards so the GIF decoder reads it from the start.
                    m_StreamHash = System.BitConverter.ToString(md5.ComputeHash(m_Stream))
                                                      .Replace("-", string.Empty);
                    m_Stream.Seek(0, SeekOrigin.Begin);
                }
            }

            if (string.IsNullOrEmpty(m_StreamHash))
            {
                return false;
            }

            var jsonPath = $"{cacheTexturePath}/{m_StreamHash}.json";
            if (!File.Exists(jsonPath))
            {
                return false;
            }

            // The json is the serialized form of a GifFrames, holding only the fields marked
            // SerializeField.
            var fromCache = JsonUtility.FromJson<GifFrames>(File.ReadAllText(jsonPath));
            var config = fromCache.GetCurrentLoadingConfig();
            // The cache is only reused when every setting that affects the layout of the textures
            // matches. CacheTextureToPath itself is not compared.
            if (config.EnableAtlas != enableAtlas
                || config.ShrinkFrameToFitTexture != shrinkFrame
                || config.MaxTextureSize != maxTextureSize
                || config.MaxTextureCount != maxTextureCount
                || config.ExcludeFirstFrameFromAtlas != excludeFirstFrame
                || config.TextureMipmap != textureMipmap)
            {
                // configuration is different from cached one, need to reload from the original gif.
                return false;
            }

            var textureCount = fromCache.GetTextureCount();
            // deserialize textures from cache
            var isTextureDataCompleted = true;
            for (var i = 0; i < textureCount; i++)
            {
                var filePath = $"{cacheTexturePath}/{m_StreamHash}-{i}.tex";
                if (!File.Exists(filePath))
                {
                    isTextureDataCompleted = false;
                    break;
                }
                using (var reader = new BinaryReader(File.OpenRead(filePath)))
                {
                    var textureWidth = reader.ReadInt32();
                    var textureHeight = reader.ReadInt32();
                    var colors = new Color32[textureWidth * textureHeight];
                    for (var j = 0; j < colors.Length; j++)
                    {
                        colors[j] = new Color32(
                            reader.ReadByte(),
                            reader.ReadByte(),
                            reader.ReadByte(),
                            reader.ReadByte()
                        );
                    }
                    lock (m_ColorList)
                    {
                        m_ColorList.Enqueue(new TextureColors
                        {
                            width = textureWidth,
                            height = textureHeight,
                            colors = colors
                        });
                    }
                }
                m_LoadingProgress = (float)(i + 1) / textureCount;
            }
            if (!isTextureDataCompleted)
            {
                // textures are incomplete, clear the cache and reload from the original gif.
                lock (m_ColorList)
                {
                    m_ColorList.Clear();
                }
                // textures are created in another thread, need to tell that to destroy them.
                m_ClearTexturesSignal = true;
                return false;
            }
            m_Frames = fromCache.m_Frames;
            m_TextureSizes = fromCache.m_TextureSizes;
            m_FrameWidth = fromCache.m_FrameWidth;
            m_FrameHeight = fromCache.m_FrameHeight;
            // The cached config replaces the one passed in. It matched on every compared field,
            // and CacheTextureToPath stays the folder the cache was read from.
            m_Config = fromCache.m_Config;
            m_Config.CacheTextureToPath = cacheTexturePath;
            m_CurrentLoadingState = LoadingState.SUCCEED;
            return true;
        }

        private void LoadFromGIF()
        {
            Loader loader = new Loader();
            lock (m_Stream)
            {
                var loaded = loader.Load(m_Stream);
                // The stream is dropped once it has been decoded, so a later Load must pass a new
                // stream.
                m_Stream = null;
                if (!loaded)
                {
                    m_CurrentLoadingState = LoadingState.FAILED;
                    return;
                }
            }

            var frameCount = loader.GetFrameCount();
            m_FrameWidth = loader.GetFrameWidth();
            m_FrameHeight = loader.GetFrameHeight();
            m_Frames = new Frame[frameCount];
            // A textureIdx of -1 marks a frame whose texture does not exist yet.
            // GetLoadedFrameCount and GetFrameTexture depend on this while loading runs.
            for (var i = 0; i < frameCount; ++i)
            {
                m_Frames[i].textureIdx = -1;
            }

            bool enableAtlas;
            bool shrinkFrame;
            int maxTextureSize;
            int maxTextureCount;
            bool excludeFirstFrame;

            lock (m_Config)
            {
                enableAtlas = m_Config.EnableAtlas;
                shrinkFrame = m_Config.ShrinkFrameToFitTexture;
                maxTextureSize = m_Config.MaxTextureSize;
                maxTextureCount = m_Config.MaxTextureCount;
                excludeFirstFrame = m_Config.ExcludeFirstFrameFromAtlas;
            }

            // A size of zero or less means no limit, and packing and shrinking both need a limit,
            // so both are turned off.
            if (maxTextureSize <= 0)
            {
                if (enableAtlas)
                {
                    Debug.LogWarning("The maxAtlasSize is not greater than 0, so atlas is disabled.");
                    enableAtlas = false;
                }
                if (shrinkFrame)
                {
                    Debug.LogWarning("The maxAtlasSize is not greater than 0, so shrinkFrameToFitTexture is disabled.");
                    shrinkFrame = false;
                }
            }

            // With a single frame there is nothing to pack, so that frame gets its own texture
            // without a border.
            if (frameCount == 1 && enableAtlas)
            {
                // Disable atlas if there is only one frame.
                enableAtlas = false;
            }

            // First switch on [EnableAtlas]:
            // [Disabled] Every frame is converted into its own texture.
            //            totalTextureCount = frameCount
            // [Enabled]  Others on top of [MaxTextureSize].
            //              Switch on [ExcludeFirstFrameFromAtlas]:
            //              [Enabled]  Fix backTexture(=m_Textures[0]) to contain the first frame.
            //                         Other textures(=m_Textures[1...N]) contain the rest of frames.
            //                         totalTextureCount = 1 + textureCount(for [EnableAtlas])
            //              [Disabled] All frames are packed into atlas textures starting at m_Textures[0]
            //                         totalTextureCount = textureCount(for [EnableAtlas])
            var singleWidth = m_FrameWidth;
            var singleHeight = m_FrameHeight;
            var totalTextureCount = frameCount;
            var widthCountOfSingleTexture = 1;
            var heightCountOfSingleTexture = 1;
            var widthCountOfRestTextures = 1;
            var heightCountOfRestTextures = 1;
            var backTextureWidth = singleWidth;
            var backTextureHeight = singleHeight;
            var widthOfTexturesExceptFirst = singleWidth;
            var heightOfTexturesExceptFirst = singleHeight;
            var widthCountOfLastTexture = 1;
            var heightCountOfLastTexture = 1;
            var lastTextureWidth = singleWidth;
            var lastTextureHeight = singleHeight;
            if (enableAtlas)
            {
                // Each atlas cell gets a 1-pixel border on every side so that filtering does not
                // bleed between neighbouring frames.
                singleWidth = m_FrameWidth + 2;
                singleHeight = m_FrameHeight + 2;
                widthCountOfRestTextures = Mathf.Max(maxTextureSize / singleWidth, 1);
                heightCountOfRestTextures = Mathf.Max(maxTextureSize / singleHeight, 1);

                int totalPackedFrameCount;
                if (excludeFirstFrame)
                {
                    widthCountOfSingleTexture = 1;
                    heightCountOfSingleTexture = 1;
                    totalPackedFrameCount = frameCount - 1;
                }
                else
                {
                    widthCountOfSingleTexture = widthCountOfRestTextures;
                    heightCountOfSingleTexture = heightCountOfRestTextures;
                    totalPackedFrameCount = frameCount;
                }

                // Ceiling division done twice: frames into rows of widthCountOfRestTextures, then
                // rows into textures of heightCountOfRestTextures rows. With 10 frames and a 3x2
                // grid, ceil(10/3) = 4 rows and ceil(4/2) = 2 textures.
                var packedTextureCount = (((totalPackedFrameCount + widthCountOfRestTextures - 1) / widthCountOfRestTextures) + heightCountOfRestTextures - 1) / heightCountOfRestTextures;
                // too many textures, calculate again with max texture size.
                if (shrinkFrame && packedTextureCount > maxTextureCount)
                {
                    // Only reached when shrinking is on and the count limit would be exceeded.
                    // Each texture must then hold at least this many frames, e.g. 25 frames with a
                    // limit of 4 gives 7 per texture.
                    var framesPerTexture = Mathf.CeilToInt((float)totalPackedFrameCount / maxTextureCount);
                    var maxRatio = 0f;
                    // Every column count i from 1 to framesPerTexture is tried with j =
                    // ceil(framesPerTexture / i) rows. The grid kept is the one that allows the
                    // largest scale ratio.
                    for (var i = 1; i <= framesPerTexture; i++)
                    {
                        var j = Mathf.CeilToInt((float)framesPerTexture / i);
                        float ratio;
                        // Whichever side of the grid is longer limits the scale. The 2 subtracted
                        // per cell is the 1-pixel border kept on each side of a frame.
                        if (singleWidth * i > singleHeight * j)
                        {
                            ratio = (float)(maxTextureSize / i - 2) / m_FrameWidth;
                        }
                        else
                        {
                            ratio = (float)(maxTextureSize / j - 2) / m_FrameHeight;
                        }
                        if (ratio > maxRatio)
                        {
                            maxRatio = ratio;
                            widthCountOfRestTextures = i;
                            heightCountOfRestTextures = j;
                            // When the first frame is not kept apart, the first texture uses the
                            // same grid as the rest, so its counts follow the chosen grid.
                            if (!excludeFirstFrame)
                            {
                                widthCountOfSingleTexture = widthCountOfRestTextures;
                                heightCountOfSingleTexture = heightCountOfRestTextures;
                            }
                        }
                    }
                    // Cell size is rebuilt from the scaled frame plus the 2-pixel border. The
                    // count is what the chosen grid needs, never more than the limit, since the
                    // grid holds at least framesPerTexture frames.
                    singleWidth = Mathf.RoundToInt(m_FrameWidth * maxRatio) + 2;
                    singleHeight = Mathf.RoundToInt(m_FrameHeight * maxRatio) + 2;
                    packedTextureCount = (totalPackedFrameCount + widthCountOfRestTextures * heightCountOfRestTextures - 1) / (widthCountOfRestTextures * heightCountOfRestTextures);
                }

                if (excludeFirstFrame)
                {
                    totalTextureCount = 1 + packedTextureCount;
                    widthOfTexturesExceptFirst = widthCountOfRestTextures * singleWidth;
                    heightOfTexturesExceptFirst = heightCountOfRestTextures * singleHeight;
                    // With the first frame excluded, texture 0 holds exactly one unpadded frame at
                    // the cell size minus its border.
                    backTextureWidth = singleWidth - 2;
                    backTextureHeight = singleHeight - 2;
                }
                else
                {
                    totalTextureCount = packedTextureCount;
                    widthOfTexturesExceptFirst = backTextureWidth = widthCountOfSingleTexture * singleWidth;
                    heightOfTexturesExceptFirst = backTextureHeight = heightCountOfSingleTexture * singleHeight;
                }
                widthCountOfLastTexture = widthCountOfRestTextures;
                heightCountOfLastTexture = heightCountOfRestTextures;
                var lastTextureSizeLimit = maxTextureSize;
                lastTextureWidth = widthOfTexturesExceptFirst;
                lastTextureHeight = heightOfTexturesExceptFirst;

                // means lacking of textures in the last row or column
                if (totalPackedFrameCount % (widthCountOfRestTextures * heightCountOfRestTextures) != 0)
                {
                    var lastTextureFrameCount = totalPackedFrameCount % (widthCountOfRestTextures * heightCountOfRestTextures);
                    for (var i = 1; i <= lastTextureFrameCount; ++i)
                    {
                        // For each column count i, this takes the power-of-two size covering i
                        // columns and the rows they need. The smallest such size, capped by
                        // maxTextureSize, becomes the limit for the last texture.
                        lastTextureSizeLimit = Mathf.Min(lastTextureSizeLimit, Mathf.Max(Mathf.NextPowerOfTwo(singleWidth * i), Mathf.NextPowerOfTwo(singleHeight * (lastTextureFrameCount + i - 1) / i)));
                    }
                    widthCountOfLastTexture = Mathf.Max(Mathf.Min(lastTextureFrameCount, lastTextureSizeLimit / singleWidth), 1);
                    // Rows are derived from the column count, and columns are then recomputed from
                    // those rows. This balances the grid, e.g. 5 frames with 4 columns gives 2
                    // rows, then 3 columns.
                    heightCountOfLastTexture = (lastTextureFrameCount + widthCountOfLastTexture - 1) / widthCountOfLastTexture;
                    widthCountOfLastTexture = (lastTextureFrameCount + heightCountOfLastTexture - 1) / heightCountOfLastTexture;
                    lastTextureWidth = widthCountOfLastTexture * singleWidth;
                    lastTextureHeight = heightCountOfLastTexture * singleHeight;
                }
            }
            else if (shrinkFrame)
            {
                int newWidth, newHeight;
                if (m_FrameWidth > m_FrameHeight)
                {
                    newWidth = maxTextureSize;
                    // Aspect is kept with the longer side set to maxTextureSize, e.g. a 400x200
                    // frame with a limit of 256 becomes 256x128.
                    newHeight = Mathf.RoundToInt((float)maxTextureSize * m_FrameHeight / m_FrameWidth);
                }
                else
                {
                    newWidth = Mathf.RoundToInt((float)maxTextureSize * m_FrameWidth / m_FrameHeight);
                    newHeight = maxTextureSize;
                }
                // Shrinking without an atlas only applies when the frame exceeds maxTextureSize on
                // some side. Smaller frames keep their own size.
                if (maxTextureSize < m_FrameWidth || maxTextureSize < m_FrameHeight)
                {
                    singleWidth = newWidth;
                    widthOfTexturesExceptFirst = newWidth;
                    lastTextureWidth = newWidth;
                    backTextureWidth = newWidth;
                    singleHeight = newHeight;
                    heightOfTexturesExceptFirst = newHeight;
                    lastTextureHeight = newHeight;
                    backTextureHeight = newHeight;
                }
            }

            m_TextureSizes = new Vector2Int[totalTextureCount];
            // Fill m_TextureSizes with [backTexture] and [textures except first and last one]
            // There are [totalTextureCount - 1] textures together.
            if (totalTextureCount > 1)
            {
                m_TextureSizes[0].x = backTextureWidth;
                m_TextureSizes[0].y = backTextureHeight;
                for (var i = 1; i < totalTextureCount - 1; ++i) {
                    m_TextureSizes[i].x = widthOfTexturesExceptFirst;
                    m_TextureSizes[i].y = heightOfTexturesExceptFirst;
                }
            }
            // Set size of texture of index [totalTextureCount - 1]
            m_TextureSizes[totalTextureCount - 1].x = lastTextureWidth;
            m_TextureSizes[totalTextureCount - 1].y = lastTextureHeight;

            var frameIdx = 0;

            if (totalTextureCount > 1)
            {
                // Create the first BackTexture from [1...textureCountForFirstTexture+1](frame) if needed
                var backColors = new Color32[backTextureWidth * backTextureHeight];

                for (var k = 0; k < heightCountOfSingleTexture; ++k)
                {
                    for (var l = 0; l < widthCountOfSingleTexture; ++l)
                    {
                        var offsetX = 0;
                        var offsetY = 0;
                        var actualWidthInAtlas = singleWidth;
                        var actualHeightInAtlas = singleHeight;

                        if (enableAtlas)
                        {
                            // A single-cell first texture has no border, so its frame sits at 0,0
                            // and is written at the reduced size.
                            if (heightCountOfSingleTexture != 1 || widthCountOfSingleTexture != 1)
                            {
                                // texture needs edge for filtering
                                offsetX = l * singleWidth + 1;
                                offsetY = k * singleHeight + 1;
                            }
                            actualWidthInAtlas = singleWidth - 2;
                            actualHeightInAtlas = singleHeight - 2;
                        }

                        m_Frames[frameIdx].textureIdx = 0;
                        m_Frames[frameIdx].offsetX = offsetX;
                        m_Frames[frameIdx].offsetY = offsetY;
                        m_Frames[frameIdx].width = actualWidthInAtlas;
                        m_Frames[frameIdx].height = actualHeightInAtlas;

                        bool _;
                        loader.GetNextFrame(backColors, backTextureWidth, backTextureHeight, offsetX, offsetY, actualWidthInAtlas, actualHeightInAtlas, out m_Frames[frameIdx].delay, out _);
                        frameIdx++;
                        m_LoadingProgress = (float)frameIdx / frameCount;
                    }
                }
                lock (m_ColorList)
                {
                    m_ColorList.Enqueue(new TextureColors
                    {
                        width = backTextureWidth,
                        height = backTextureHeight,
                        colors = backColors,
                    });
                }
                CacheTexture(0, backTextureWidth, backTextureHeight, backColors);

                // Create textures from [textureCountForFirstTexture+1...textureCountForFirstTexture+1+textureCountForRestTextures](frame) if needed
                for (var i = 1; i < totalTextureCount - 1; ++i)
                {
                    var restColors = new Color32[widthOfTexturesExceptFirst * heightOfTexturesExceptFirst];

                    for (var k = 0; k < heightCountOfRestTextures; ++k)
                    {
                        for (var l = 0; l < widthCountOfRestTextures; ++l)
                        {
                            var offsetX = 0;
                            var offsetY = 0;
                            var actualWidthInAtlas = singleWidth;
                            var actualHeightInAtlas = singleHeight;

                            if (enableAtlas)
                            {
                                // texture needs edge for filtering
                                offsetX = l * singleWidth + 1;
                                offsetY = k * singleHeight + 1;
                                actualWidthInAtlas = singleWidth - 2;
                                actualHeightInAtlas = singleHeight - 2;
                            }

                            m_Frames[frameIdx].textureIdx = i;
                            m_Frames[frameIdx].offsetX = offsetX;
                            m_Frames[frameIdx].offsetY = offsetY;
                            m_Frames[frameIdx].width = actualWidthInAtlas;
                            m_Frames[frameIdx].height = actualHeightInAtlas;

                            bool _;
                            loader.GetNextFrame(restColors, widthOfTexturesExceptFirst, heightOfTexturesExceptFirst, offsetX, offsetY, actualWidthInAtlas, actualHeightInAtlas, out m_Frames[frameIdx].delay, out _);
                            frameIdx++;
                            m_LoadingProgress = (float)frameIdx / frameCount;
                        }
                    }
                    lock (m_ColorList)
                    {
                        m_ColorList.Enqueue(new TextureColors
                        {
                            width = widthOfTexturesExceptFirst,
                            height = heightOfTexturesExceptFirst,
                            colors = restColors,
                        });
                    }
                    CacheTexture(i, widthOfTexturesExceptFirst, heightOfTexturesExceptFirst, restColors);
                }
            }

            // Create the last texture(Maybe only texture) from [1...textureCountForFinalTexture](frame) if needed
            var finalColors = new Color32[lastTextureWidth * lastTextureHeight];

            var anyValidPixel = false;
            for (var k = 0; k < heightCountOfLastTexture; ++k)
            {
                var l = 0;
                for (; l < widthCountOfLastTexture && frameIdx < frameCount; ++l)
                {
                    var offsetX = 0;
                    var offsetY = 0;
                    var actualWidthInAtlas = singleWidth;
                    var actualHeightInAtlas = singleHeight;

                    if (enableAtlas)
                    {
                        // texture needs edge for filtering
                        offsetX = l * singleWidth + 1;
                        offsetY = k * singleHeight + 1;
                        actualWidthInAtlas = singleWidth - 2;
                        actualHeightInAtlas = singleHeight - 2;
                    }

                    m_Frames[frameIdx].textureIdx = totalTextureCount - 1;
                    m_Frames[frameIdx].offsetX = offsetX;
                    m_Frames[frameIdx].offsetY = offsetY;
                    m_Frames[frameIdx].width = actualWidthInAtlas;
                    m_Frames[frameIdx].height = actualHeightInAtlas;

                    bool isValidPixel;
                    loader.GetNextFrame(finalColors, lastTextureWidth, lastTextureHeight, offsetX, offsetY, actualWidthInAtlas, actualHeightInAtlas, out m_Frames[frameIdx].delay, out isValidPixel);
                    anyValidPixel |= isValidPixel;
                    frameIdx++;
                    m_LoadingProgress = (float)frameIdx / frameCount;
                }

                // After the final frame, the rest of this row in the last texture is filled with
                // alpha. Rows below it stay at their default zero colour.
                if (frameIdx >= frameCount)
                {
                    // the last square is incomplete, make it full alpha.
                    var beginY = k * singleHeight;
                    for (var y = beginY; y < beginY + singleHeight; ++y)
                    {
                        var beginX = y * lastTextureWidth;
                        for (var x = beginX + l * singleWidth; x < beginX + lastTextureWidth; ++x)
                        {
                            // If any frame reported a valid pixel, the empty area becomes
                            // transparent; otherwise it becomes opaque.
                            finalColors[x].a = (byte)(anyValidPixel ? 0 : 255);
                        }
                    }
                }
            }

            lock (m_ColorList)
            {
                m_ColorList.Enqueue(new TextureColors
                {
                    width = lastTextureWidth,
                    height = lastTextureHeight,
                    colors = finalColors,
                });
            }
            CacheTexture(totalTextureCount - 1, lastTextureWidth, lastTextureHeight, finalColors);

            // The json is written last, so if loading stops early there is no json and the cache
            // is not used.
            CreateCacheJson();

            m_CurrentLoadingState = LoadingState.SUCCEED;
        }

        private void CacheTexture(int index, int width, int height, Color32[] colors) {
            string cacheTexturePath;
            lock (m_Config)
            {
                cacheTexturePath = m_Config.CacheTextureToPath;
            }
            if (string.IsNullOrEmpty(cacheTexturePath))
            {
                return;
            }
            Directory.CreateDirectory(cacheTexturePath);
            // File format: width, then height, as Int32, followed by RGBA bytes per pixel, which
            // is what TryLoadFromCache reads back. OpenWrite does not truncate an existing longer
            // file.
            using (var stream = new BinaryWriter(File.OpenWrite($"{cacheTexturePath}/{m_StreamHash}-{index}.tex")))
            {
                stream.Write(width);
                stream.Write(height);
                foreach (var color in colors)
                {
                    stream.Write(color.r);
                    stream.Write(color.g);
                    stream.Write(color.b);
                    stream.Write(color.a);
                }
            }

        }

        private void CreateCacheJson()
        {
            string cacheTexturePath;
            lock (m_Config)
            {
                cacheTexturePath = m_Config.CacheTextureToPath;
            }
            if (string.IsNullOrEmpty(cacheTexturePath))
            {
                return;
            }
            // Only the SerializeField members are written: frames, texture sizes, frame size and
            // config. Textures are stored in the .tex files.
            var json = JsonUtility.ToJson(this, true);
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            Directory.CreateDirectory(cacheTexturePath);
            File.WriteAllText($"{cacheTexturePath}/{m_StreamHash}.json", json);
        }

        /// <summary>
        /// Texture2D may only be created on the main thread. Queued pixel data is turned into
        /// textures in queue order, so the list index matches textureIdx.
        /// </summary>
        private void createTextures()
        {
            if (m_ClearTexturesSignal)
            {
                // must destroy textures first
                Dispose();
                m_ClearTexturesSignal = false;
            }
            var generateMipMaps = false;
            lock (m_Config)
            {
                generateMipMaps = m_Config.TextureMipmap;
            }
            lock (m_ColorList)
            {
                while (m_ColorList.Count > 0)
                {
                    var colors = m_ColorList.Dequeue();
                    var texture = new Texture2D(colors.width, colors.height, TextureFormat.RGBA32, generateMipMaps);
                    texture.SetPixels32(colors.colors);
                    // The second argument makes the texture non-readable, which frees the CPU copy
                    // of the pixels after upload.
                    texture.Apply(generateMipMaps, true);
                    m_Textures.Add(texture);
                }
            }
        }

        /// <summary>
        /// Load gif frames. This function blocks until loading is done.
        /// </summary>
        /// <param name="stream">The gif stream.</param>
        /// <param name="config">The config that is used to control how to load gif.</param>
        /// <returns>Return the loading state.</returns>
        public LoadingState Load(Stream stream, Config config)
        {
            // Any state other than IN_PROGRESS allows a new load, including after a success or
            // failure.
            if (m_CurrentLoadingState == LoadingState.IN_PROGRESS)
            {
                Debug.LogWarning("Please don't call Load or LoadAsync again when the previous loading is still in progress.");
                return LoadingState.IN_PROGRESS;
            }
            m_CurrentLoadingState = LoadingState.IN_PROGRESS;
            // Textures from any previous load are destroyed before the new state is set.
            Dispose();
            m_Stream = stream;
            m_Config = config;
            m_NextIndex = 0;
            // No need to read gif in another thread since there is no actual need to read from file.
            // Anyway must convert to textures in main thread.
            LoadInternal();
            createTextures();
            return m_CurrentLoadingState;
        }

        /// <summary>
        /// Load gif frames in another thread. Call GetCurrentLoadingState to know whether it is finished.
        /// Call GetLoadingProgress to get total loading progress.
        /// </summary>
        /// <param name="stream">The gif stream.</param>
        /// <param name="config">The config that is used to control how to load gif.</param>
        public void LoadAsync(Stream stream, Config config)
        {
            if (m_CurrentLoadingState == LoadingState.IN_PROGRESS)
            {
                Debug.LogWarning("Please don't call Load or LoadAsync again when the previous loading is still in progress.");
                return;
            }
            m_CurrentLoadingState = LoadingState.IN_PROGRESS;
            Dispose();
            m_Stream = stream;
            m_Config = config;
            m_NextIndex = 0;
            m_Thread = new Thread(LoadInternal);
            m_Thread.Start();
        }

        /// <summary>
        /// Return the current loading state and create the textures loaded so far on the calling (main) thread.
        /// </summary>
        public LoadingState GetCurrentLoadingState()
        {
            switch (m_CurrentLoadingState)
            {
                case LoadingState.IN_PROGRESS:
                    createTextures();
                    break;
                case LoadingState.SUCCEED:
                    // The thread reference is released once loading succeeds, so the loader thread
                    // is not kept alive by this object.
                    if (m_Thread != null)
                    {
                        // on the main thread calling this function all times,
                        // no need to worry about race condition.
                        // can remove the thread when from sub thread.
                        m_Thread = null;
                    }
                    // The loader thread may finish after the last IN_PROGRESS poll, leaving queued
                    // pixels that are uploaded here.
                    if (m_ColorList.Count > 0)
                    {
                        // createTextures maybe not called before SUCCEED state is delivered.
                        createTextures();
                    }
                    break;
            }
            return m_CurrentLoadingState;
        }

        /// <summary>
        /// Indicate the progress of loading. Return 1 if it is loaded. Return -1 if the loading is failed.
        /// </summary>
        /// <returns>The loading progress of gif. 1 for loaded. -1 for failed.</returns>
        public float GetLoadingProgress()
        {
            switch (m_CurrentLoadingState)
            {
                case LoadingState.SUCCEED:
                    return 1;
                case LoadingState.IN_PROGRESS:
                    return m_LoadingProgress;
            }
            return -1;
        }

        /// <summary>
        /// Return the config used in current loading. Only valid if loaded successfully.
        /// </summary>
        /// <returns>The config used in current loading operation.</returns>
        public Config GetCurrentLoadingConfig()
        {
            return m_Config;
        }

        /// <summary>
        /// Be valid when loaded successfully. Return the total count of the frames.
        /// </summary>
        /// <returns>The total count. Return 0 if it is unloaded or fail to load.</returns>
        public int GetFrameCount()
        {
            return m_Frames == null ? 0 : m_Frames.Length;
        }
        /// <summary>
        /// Be valid when loaded successfully. Return the width of the frames.
        /// In the gif format, all frames should have the same width and height.
        /// </summary>
        /// <returns>The frames' width. Return 0 if it is unloaded or fail to load.</returns>
        public int GetFrameWidth()
        {
            return m_FrameWidth;
        }
        /// <summary>
        /// Be valid when loaded successfully. Return the height of the frames.
        /// In the gif format, all frames should have the same width and height.
        /// </summary>
        /// <returns>The frames' height. Return 0 if it is unloaded or fail to load.</returns>
        public int GetFrameHeight()
        {
            return m_FrameHeight;
        }
        /// <summary>
        /// Be valid when loaded successfully. Get the specific frame from gif.
        /// </summary>
        /// <param name="frameIndex">The index of the frame. Must be less than GetFrameCount and not negative.</param>
        /// <param name="texture">The texture where the frame should be drawn, it can be an atlas texture which contains multi-frames.</param>
        /// <param name="offsetX">The offset from left to where the frame should be drawn in the texture.</param>
        /// <param name="offsetY">The offset from bottom to where the frame should be drawn in the texture.</param>
        /// <param name="width">The width of the frame.</param>
        /// <param name="height">The height of the frame.</param>
        /// <returns>Return whether the specific frame is available.</returns>
        public bool GetFrameTexture(int frameIndex, out Texture2D texture, out int offsetX, out int offsetY, out int width, out int height)
        {
            if (m_Frames != null && frameIndex >= 0 && frameIndex < m_Frames.Length && m_Textures != null && m_Frames[frameIndex].textureIdx >= 0 && m_Frames[frameIndex].textureIdx < m_Textures.Count)
            {
                texture = m_Textures[m_Frames[frameIndex].textureIdx];
                offsetX = m_Frames[frameIndex].offsetX;
                offsetY = m_Frames[frameIndex].offsetY;
                width = m_Frames[frameIndex].width;
                height = m_Frames[frameIndex].height;
                return true;
            }
            texture = null;
            offsetX = 0;
            offsetY = 0;
            width = 0;
            height = 0;
            return false;
        }
        /// <summary>
        /// Be valid when loaded successfully. Get the delay of the specific frame.
        /// The delay value is the same as the display time specified in the gif file.
        /// </summary>
        /// <param name="frameIndex">The index of the frame. Must be less than GetFrameCount and not negative.</param>
        /// <param name="delay">The delay of the frame in seconds.</param>
        /// <returns>Return whether the specific frame is available.</returns>
        public bool GetFrameDelay(int frameIndex, out float delay)
        {
            if (m_Frames != null && frameIndex >= 0 && frameIndex < m_Frames.Length)
            {
                delay = m_Frames[frameIndex].delay;
                return true;
            }
            // The fallback delay is float.MaxValue, so a caller waiting on the delay never
            // advances.
            delay = float.MaxValue;
            return false;
        }

        /// <summary>
        /// May be valid when onLoading. Get the loaded frame count.
        /// </summary>
        /// <returns>The loaded frame count. Return 0 if it is unloaded.</returns>
        public int GetLoadedFrameCount()
        {
            var loadedFrameCount = 0;
            if (m_Frames != null)
            {
                for (; loadedFrameCount < m_Frames.Length; ++loadedFrameCount)
                {
                    // Frames fill textures in order, so counting stops at the first frame whose
                    // texture has not been created yet.
                    if (m_Frames[loadedFrameCount].textureIdx < 0 || m_Frames[loadedFrameCount].textureIdx >= m_Textures.Count)
                    {
                        break;
                    }
                }
            }
            return loadedFrameCount;
        }

        /// <summary>
        /// Be valid when loaded successfully. Get the specific frame from gif and advance to next frame.
        /// </summary>
        /// <param name="texture">The texture where the frame should be drawn, it can be an atlas texture which contains multi-frames.</param>
        /// <param name="offsetX">The offset from left to where the frame should be drawn in the texture.</param>
        /// <param name="offsetY">The offset from bottom to where the frame should be drawn in the texture.</param>
        /// <param name="width">The width of the frame.</param>
        /// <param name="height">The height of the frame.</param>
        /// <param name="delay">The delay of the frame in seconds.</param>
        /// <returns>Return whether the specific frame is available.</returns>
        public bool GetNextFrame(out Texture2D texture, out int offsetX, out int offsetY, out int width, out int height, out float delay)
        {
            if (GetFrameTexture(m_NextIndex, out texture, out offsetX, out offsetY, out width, out height))
            {
                GetFrameDelay(m_NextIndex, out delay);
                // Playback wraps back to frame 0 after the last frame.
                m_NextIndex = (m_NextIndex + 1) % m_Frames.Length;
                return true;
            }
            delay = float.MaxValue;
            return false;
        }
        /// <summary>
        /// Be valid when loaded successfully.
        /// Restart to get frames from the first.
        /// It will not call any relative functions in other threads.
        /// </summary>
        public void Restart()
        {
            m_NextIndex = 0;
        }

        /// <summary>
        /// Be valid when loaded successfully. Return the total count of the generated textures.
        /// </summary>
        /// <returns>The total count. Return 0 if it is unloaded or fail to load.</returns>
        public int GetTextureCount()
        {
            return m_TextureSizes == null ? 0 : m_TextureSizes.Length;
        }

        /// <summary>
        /// Be valid when loaded successfully. Get all the textures generated to draw frames.
        /// </summary>
        /// <returns>Return all textures array.</returns>
        public Texture2D[] GetLoadedTextures()
        {
            return m_Textures.ToArray();
        }

        /// <summary>
        /// Be valid when loaded successfully. Get all the textures sizes generated to draw frames.
        /// </summary>
        /// <returns>Return all texture sizes.</returns>
        public Vector2Int[] GetTextureSizes()
        {
            return m_TextureSizes;
        }

        [System.Serializable]
        private struct Frame
        {
            public int textureIdx;
            public int offsetX;
            public int offsetY;
            public int width;
            public int height;
            public float delay;
        }

        private struct TextureColors
        {
            public int width;
            public int height;
            public Color32[] colors;
        }
    }
}
