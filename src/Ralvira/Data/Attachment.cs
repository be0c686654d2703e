/*
 * A serializable data object with no members beyond those of DataObject.
 */
using System;

namespace Ralvira.Data
{
    [Serializable]
    public class Attachment : DataObject
    {
    }
}
