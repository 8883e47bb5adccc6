using System;
using System.Collections.Generic;
using System.Linq;
using DPUruNet;
using System.Windows.Forms;
namespace DraraDor
{
    public delegate void OnChangeHandler();   
    public class UserInfo
    {
        #region Members
        private int maxFingers = 10;
        private uint maxUsers = 500;
        private int minFingers = 1;
        private int identifierFingerCount = 1;
        public string lastErrorString;

        public int EnrolledFingerMask;
        public int falseAcceptRate;
        public bool isEventHandlerSuccessful = true;
        public bool isFeatureSetMatched = true;
        private List<User> userList;
     
        #region Getters and Setters
        public int UserCount
        {
            get
            {
                return userList.Count;
            }
        }

        public int MinFingers
        {
            get
            {
                return minFingers;
            }
        }

        public List<User> UserList
        {
            get
            {
                return userList;
            }
            set
            {
                userList = value;
            }

        }
        #endregion
        #endregion //members

        #region Constructor
        public UserInfo(uint maxUsers, int maxFingers, int minFingers)
        {
            this.maxUsers = maxUsers;
            this.maxFingers = maxFingers;
            this.minFingers = minFingers;

            UserList = new List<User>();
        }
        #endregion

        #region Delegates
        public void Update()
        {
            // OnChange is raised only when it has a subscriber.
            if (OnChange != null)
                OnChange();
        }
        public event OnChangeHandler OnChange;
        #endregion

        #region CRUD User data
        /***************
         * UserExists
         * Params: userID
           This function checks if a user ID exists in our system.
         ***************/
        public bool UserExists(string userID)
        {
            if (userList == null || userList.Count == 0)
                return false;

            foreach (User usr in userList)
            {
                // Names are compared exactly and case-sensitively, and the first match wins.
                if (usr.Name == userID)
                    return true;
            }

            return false;

        }

        /***************
        GetUserForID
         * Params: userID
           returns the User for the specified ID, or null if it doesn't exist
         ***************/
        public User GetUserForID(string userID)
        {
            if (userList == null || userList.Count == 0)
                return null;

            foreach (User usr in userList)
            {
                if (usr.Name == userID)
                    return usr;
            }

            return null;

        }
       

        /***************
         * AddUser
         * Params: usr
           This function adds a user object to the current array
         ***************/
        public bool AddUser(User usr)
        {
            bool result = true;
            if (userList == null)
                userList = new List<User>();

            // No duplicate check is made, so callers test UserExists first.
            userList.Add(usr);
            return result;
        }
        /***************
        UpdateUser
         * Params: usr
           This function updates a user object to the current array if it hasn't already been handled by the events
           Will replace original if it exists
         ***************/
        public bool UpdateUser(User usr)
        {
            if (userList == null)
                return false;

            // The user with the same name is removed and the given object appended, so an updated
            // user moves to the end. Lists built from GetListOfFmds or GetUserMap before the
            // update no longer line up with the store.
            User result = userList.Find(x => x.Name == usr.Name);
            if (result != null)
                userList.Remove(result);

            userList.Add(usr);

            return true;

        }

        /***************
         * GetListOfFmds
           Generates a list of Fmds of all fingerprints 
         ***************/
        public List<Fmd> GetListOfFmds()
        {
            List<Fmd> result = new List<Fmd>();
            if (UserList.Count == 0)
                return result;
            foreach (User usr in UserList)
            {
                int total = usr.GetCountOfFingers();
                for (int i = 0; i < total; i++)
                {
                    // Templates are collected in list order and in each user's key order, the same
                    // order GetUserMap uses.
                    result.Add(usr.GetFmdForFinger(usr.FingerPositionAt(i)));
                }
            }
            return result;
        }

        public List<string> GetUserMap()
        {
            List<string> result = new List<string>();
            if (UserList.Count == 0)
                return result;

            int countUser = UserList.Count;
            for (int i=0; i<countUser; i++)
            {
                int totalFinger = UserList.ElementAt(i).GetCountOfFingers();
                // Entries line up one-to-one with GetListOfFmds, which walks users and fingers in
                // the same order. A user A with three templates followed by B with one gives [A,
                // A, A, B], so an index into that template list names its owner here.
                for (int j=0; j < totalFinger; j++) 
                    result.Add(UserList.ElementAt(i).Name); // name repeats #finger times 
            }
            return result;
            
        }
        /***************
         * DeleteUser
         * Params: userID
           Deletes the user from the internal list, returns false if the user doesn't exist
         ***************/
        public bool DeleteUser(string userID)
        {
            // Returns false both for an empty store and for an unknown ID.
            if (UserList.Count == 0)
                return false;
            // Delete the specified user
            User result = userList.Find(x => x.Name == userID);
            if (result != null)
                userList.Remove(result);
            else
                return false;
            return true;
        }

        /***************
         * DeleteAllUsers
           Deletes all users from the internal list
         ***************/
        public bool DeleteAllUsers()
        {
            UserList.Clear();
            return true;
        }

        #endregion //crud
    }//class
}
