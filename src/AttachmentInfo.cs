/*
 * Holds a Symbol, an integer attachment line position and a placement value, all set once by the
 * constructor and exposed only through read-only properties.
 */
using PBObjLib;

namespace OSIsoft.AFModeler
{
    internal class AttachmentInfo
    {
        private Symbol mSymbol;
        private int miAttachmentLinePosition;
        internal Symbol Symbol
        {
            get { return mSymbol; }
        }
        internal int AttachmentLinePosition
        {
            get { return miAttachmentLinePosition; }
        }
        internal pbAttachmentPosition AttachmentPlacement
        {
            get { return meAttachmentPlacement; }
        }
        /// <summary>
        /// The AttachToLeft initializer never survives construction, because the only constructor
        /// overwrites this field with its argument.
        /// </summary>
        private pbAttachmentPosition meAttachmentPlacement = pbAttachmentPosition.AttachToLeft;
        internal AttachmentInfo(Symbol symbol, int iAttachmentLinePosition, pbAttachmentPosition eAttachmentPlacement)
        {
            mSymbol = symbol;
            miAttachmentLinePosition = iAttachmentLinePosition;
            meAttachmentPlacement = eAttachmentPlacement;
        }
    }
}
