/*
 * Represents one node in a tree of user groups, identified by an integer id and carrying a parent
 * id. Beyond holding its fields, it passes itself or its ids to methods of the _db object it was
 * given, or of DB.Instance when none was given. Equality compares ids only. toXml writes a group
 * with its subgroups and users recursively, and fromXML reverses that by calling newUserGroup for
 * each group before its children, so the children can take the group's new id as their parent id.
 * An id of -1 marks a group built without an id or after deleteGroup.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PELLERIX.Common;

namespace GARVATRO.Database
{
    public class UserGroup 
	{
        public UserGroup( int id, String name, int pid, DB database )
        {
            _db = database;
            fid = id;
            fname = name;
            fpid = pid;
		}

        public UserGroup( int id, String name, int pid )
        {
            _db = DB.Instance;
            fid = id;
            fname = name;
            fpid = pid;
		}

        public UserGroup( DB database )
        {
            _db = database;
            fid = -1;
        }

        public UserGroup()
        {
            fid = -1;
            _db = DB.Instance;
        }

        // Vergleichsoperator == überladen
		static public bool operator == (UserGroup u1, UserGroup u2)
		{
            // Two nulls count as equal and one null as unequal; otherwise only the ids are
            // compared, so two unsaved groups that both hold -1 are equal even when their names
            // differ.
            if (System.Object.ReferenceEquals(u1, null) && System.Object.ReferenceEquals(u2, null))
            {
                return true;
            }
            if (!System.Object.ReferenceEquals(u1, null) && !System.Object.ReferenceEquals(u2, null))
            {
                return u1.fid == u2.fid ? true : false;
            }

            return false;
		}

        // Vergleichsoperator != überladen
        static public bool operator !=(UserGroup u1, UserGroup u2)
		{
            // Exact negation of ==, checked case by case: true when just one side is null or when
            // the ids differ.
            if (System.Object.ReferenceEquals(u1, null) && !System.Object.ReferenceEquals(u2, null))
            {
                return true;
            }
            if (!System.Object.ReferenceEquals(u1, null) && System.Object.ReferenceEquals(u2, null))
            {
                return true;
            }
            if (!System.Object.ReferenceEquals(u1, null) && !System.Object.ReferenceEquals(u2, null))
            {
                return u1.fid != u2.fid ? true : false;
            }

            return false;
		}

        public List<UserGroup> SubGroups
        {
            // Each read calls _db again, and no list is kept on this object.
            get { return getSubGroups(); }
        }

        public List<UserGroup> getSubGroups() 
		{
			return _db.getSubGroups(fid);
		}

        public void getUserGroup(int groupID)
        {
            _db.getUserGroup(groupID, this);
        }

        public List<User> Users
        {
            get { return getUsers(); }
        }

        public List<User> getUsers()
        {
        	return _db.getUsers(fid);
		}

        public int ID
        {
            set { fid = value; }
            get { return fid; }
        }

        public String Name
        {
            set { fname = value; }
            get { return fname; }
        }

        public UserGroup Parent
        {
            get { return parent (); }
            set { setParent (value); }
        }

        public int ParentID
        {
            set { fpid = value; }
            get { return fpid; }
        }

        /// <summary>
        /// The name and parent id must be set before newUserGroup runs, and the returned id is
        /// whatever fid holds after that call. A null parent throws NullReferenceException before
        /// newUserGroup is reached.
        /// </summary>
        public int create( String name,  UserGroup parent)
        {
        	fname = name;
        	fpid = parent.fid;
			_db.newUserGroup(this);

            return fid;
		}

        public bool Valid
        {
            get { return valid (); }
        }

        public void update()
        {
            _db.updateUserGroup(this);
        }

        public void deleteGroup()
        {
            _db.deleteGroup(fid);
            // Resetting the id to -1 makes Valid false for this object.
            fid = -1;
        }

        public void toXml(XmlElement targetElement, XmlDocument refDocument)
        {
            Helper.addElement(refDocument, targetElement, "Name", fname);

            // The subgroup list is fetched again for the loop test and for each element, so the
            // lists must stay unchanged while the export runs.
            for (int iSubGroup = 0; iSubGroup < _db.getSubGroups(fid).Count; iSubGroup++)
            {
                XmlElement subGroupNode = refDocument.CreateElement("SubGroup");
                _db.getSubGroups(fid)[iSubGroup].toXml(subGroupNode, refDocument);
                targetElement.AppendChild(subGroupNode);
            }

            for (int iUser = 0; iUser < _db.getUsers(fid).Count; iUser++)
            {
                XmlElement userNode = refDocument.CreateElement("User");
                _db.getUsers(fid)[iUser].toXml(userNode, refDocument);
                targetElement.AppendChild(userNode);
            }
        }

        /// <summary>
        /// fpid must already hold the parent's id, because the parent lookup runs with it. This
        /// group goes to newUserGroup before its children so they can use the new fid.
        /// </summary>
        public void fromXML(XmlElement element) 
		{
            fname = Helper.getElementValue(element, "Name");
            UserGroup parent = new UserGroup(_db);
            _db.getUserGroup(fpid, parent);
            fpid = parent.fid;
            _db.newUserGroup(this);

            List<XmlElement> subGroups = Helper.getElements(element, "SubGroup");

            for (int iSubGroup = 0; iSubGroup < subGroups.Count; iSubGroup++)
            {
                UserGroup group = new UserGroup(_db);
                group.fpid = fid;
                group.fromXML(subGroups[iSubGroup]);
            }

            List<XmlElement> users = Helper.getElements(element, "User");

            for (int iUser = 0; iUser < users.Count; iUser++)
            {
                User user = new User(_db);
                user.ParentID =  fid;
                user.fromXML(users[iUser]);
            }
		}		

		private UserGroup parent()
		{
            UserGroup parent = new UserGroup(_db);
            _db.getUserGroup(fpid, parent);
            return parent;
		}

		private void setParent(UserGroup parent)
		{
			fpid = parent.fid;
		}

		/// <summary>
		/// Ids of 0 and below, including the -1 default, count as not valid.
		/// </summary>
		private bool valid ()
		{
			return fid > 0;
		}

		private int fid;
        private String fname;
        private int fpid;
        DB _db;
	}
}
