/*
 * Serializable settings for a workshop upload: content folder, preview image and tags.
 */
using System.Collections.Generic;

[System.Serializable]
public class WorkshopUploadConfig
{
    public string contentFolderPath;
    public string previewImagePath;
    public List<string> selectedTags;
}
