using System;
using System.Collections.Generic;
using System.Linq;
using DPUruNet;

namespace DraraDor
{
    /*
     * User Class Functions
     */
    public class User
    {
        #region Members
        public String Name;
        Dictionary<int, Fmd> Fingers;
        Dictionary<int, Fid> FingerImages;
        #endregion

        #region Constructor
        /***************
         * Params: uName, fmds
           Default constructor. Sets the Users values
         ***************/
        public User(String uName, Dictionary<int, Fmd> fmds)
        {
            Name = uName;
            // The given dictionary is kept by reference and may be null. AddFingerToUser creates
            // one when needed.
            Fingers = fmds;
            // Images are optional, and this stays null until the first image is added.
            FingerImages = null;

        }
        #endregion

        #region Methods
        /***************
  AddFingerToUser
   Params: fingerLoc, fingerData 
   Use: adds the finger FMD to the dictionary specified at fingerLoc. If the finger already exists, we overwrite it.
   If the dictionary hasn't been initialized, we do that too.
    ***************/
        public bool AddFingerToUser(int fingerLoc, Fmd fingerData, Fid fingerImageData = null)
        {
            // First, if the dictionary isn't defined, we need to define it
            if (Fingers == null)
                Fingers = new Dictionary<int, Fmd>();
            Fmd existing;
            // Adding a template replaces any existing one at the same key, unlike
            // AddFingerFIDToUser, which throws on an existing key.
            Fingers.TryGetValue(fingerLoc, out existing);
            if (existing != null) //Remove it if it already exists
                Fingers.Remove(fingerLoc);
            
            // Add it
            Fingers.Add(fingerLoc, fingerData);

            // Finger image data
            if (fingerImageData != null)
            {
                if (FingerImages == null)
                    FingerImages = new Dictionary<int, Fid>();
                FingerImages[fingerLoc] = fingerImageData;
            }
            return true;
        }
        public bool AddFingerFIDToUser(int fingerLoc, Fid fingerImageData)
        {
            if (FingerImages == null)
                FingerImages = new Dictionary<int, Fid>();
            // Dictionary.Add throws if an image is already stored at fingerLoc, so callers remove
            // the old image first.
            FingerImages.Add(fingerLoc, fingerImageData);

            return true;
        }
        /***************
        GetFmdForFinger
          params: fingerLoc
          Returns the FMD in the specified position if it exists. 
          Will return null if the specified finger is not present
        ***************/
        public Fmd GetFmdForFinger(int fingerLoc)
        {
            Fmd result = null;
            if (Fingers == null || Fingers.Count == 0)
                return result;

            Fingers.TryGetValue(fingerLoc, out result);
        
            return result;
        }
        public Fid GetFidForFinger(int fingerLoc)
        {
            Fid result = null;
            if (FingerImages == null || FingerImages.Count == 0)
                return result;

            FingerImages.TryGetValue(fingerLoc, out result);

            return result;
        }
        /***************
        Function: GetCountOfFingers
          returns the number of enrolled fingers
        ***************/
        public int GetCountOfFingers()
        {
            if (Fingers == null || Fingers.Count == 0)
                return 0;
            return Fingers.Count;
        }
        public int GetCountOfFingerImages()
        {
            if (FingerImages == null || FingerImages.Count == 0)
                return 0;
            return FingerImages.Count;
        }
        /***************
        Function: FingerPositionAt
          params: index (int)
          This function returns the a position stored in the internal ditionary at index location
        ***************/
        public int FingerPositionAt(int index)
        {
            // Keys come in the dictionary's own enumeration order, and the key returned is
            // 0-based. The index must be below GetCountOfFingers, and Fingers must not be null.
            return Fingers.Keys.ElementAt(index);
        }
        /***************
        Function: TemplateExists
          params: pos (int)
          This function returns a boolean if the template exists at specified position
        ***************/
        public bool TemplateExists(int pos)
        {
            if (Fingers == null || Fingers.Count == 0)
                return false;

            Fmd templ = null;
            Fingers.TryGetValue(pos, out templ);
            // Only ANSI-format templates count as present.
            if (templ != null && templ.Format == Constants.Formats.Fmd.ANSI)
                return true;
            return false;
        }
        /***************
        Function: DeleteFinger
          params: pos (int)
          This function deletes the specified finger template from the list if it exists
        ***************/
        public bool DeleteFinger(int pos)
        {
            if (Fingers == null || Fingers.Count == 0)
                return false;
            // Returns true whenever the dictionary is non-empty, even if pos was not stored.
            Fingers.Remove(pos);
            return true;
        }
        public bool DeleteFingerImage(int pos)
        {
            if (FingerImages == null || FingerImages.Count == 0)
                return false;
            FingerImages.Remove(pos);
            return true;
        }
        #endregion //Methods
    }
}
