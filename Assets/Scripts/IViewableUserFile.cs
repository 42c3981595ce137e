/*
 * Viewable files expose Tags and give contents per process and viewer.
 */
using System;
using System.Collections.Generic;

public interface IViewableUserFile
{
    List<Tag> Tags { get; }

    UserFile.Contents GetContents(VProcess vprocess, Guid viewerID = default);
}
