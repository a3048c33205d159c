/*
 * Data holders for a restaurant menu push, a store open/close status and an item stock update, all
 * nested inside Mdlpetpooja, which itself adds the status and message of result. PetPoojaPushMenu
 * is the root of the menu tree: it holds arrays of restaurants, order types, categories, items,
 * variations, add-on groups, attributes, discounts and taxes. Items carry string ids such as
 * item_categoryid and addon_group_id, and nothing here checks them against those arrays. Most
 * numeric-looking values are kept as strings, while a few flags, counts and nutrition amounts are
 * int, so callers parse and compare them themselves.
 */
using System;
using System.Web;
using static StoryboardAPI.Models.Mdlpetpooja;

namespace StoryboardAPI.Models
{
    /// <summary>
    /// Only this outer class inherits status and message from result; nested classes gain nothing
    /// from it, so PetPoojaPushMenu carries its own success string and http_code instead.
    /// </summary>
    public class Mdlpetpooja:result
    {
        #region------------------------------dc_module push update all category items start------------------------


        public class PetPoojaPushMenu
        {
            public string success { get; set; }
            public Restaurant[] restaurants { get; set; }
            public Ordertype[] ordertypes { get; set; }
            public Category[] categories { get; set; }
            /// <summary>
            /// Typed as object[], so elements have no fixed shape here and need casting or
            /// inspection before use; the same holds for Details.images, item_tags and
            /// Variation.addon.
            /// </summary>
            public object[] parentcategories { get; set; }
            public Group_Categories[] group_categories { get; set; }
            public Item[] items { get; set; }
            /// <summary>
            /// Holds Variation1 entries, a short id, name, group and status form, while each Item
            /// carries its own Variation array with prices and ranks; the two types are not
            /// interchangeable.
            /// </summary>
            public Variation1[] variations { get; set; }
            public Addongroup[] addongroups { get; set; }
            public Attribute[] attributes { get; set; }
            public Discount[] discounts { get; set; }
            public Tax[] taxes { get; set; }
            /// <summary>
            /// The server time and version values stay as raw strings, so no format is checked when
            /// the object is filled.
            /// </summary>
            public string serverdatetime { get; set; }
            public string db_version { get; set; }
            public string application_version { get; set; }
            /// <summary>
            /// http_code is int, so an unset value reads 0 rather than null.
            /// </summary>
            public int http_code { get; set; }
        }

        public class Restaurant
        {
            public string restaurantid { get; set; }
            /// <summary>
            /// active is text, not bool, so testing it needs a string comparison, and it is null
            /// when unset.
            /// </summary>
            public string active { get; set; }
            public Details details { get; set; }
        }

        public class Details
        {
            public string menusharingcode { get; set; }
            public string currency_html { get; set; }
            public string country { get; set; }
            public object[] images { get; set; }
            public string restaurantname { get; set; }
            public string address { get; set; }
            public string contact { get; set; }
            public string latitude { get; set; }
            public string longitude { get; set; }
            public string landmark { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string minimumorderamount { get; set; }
            public string minimumdeliverytime { get; set; }
            public string minimum_prep_time { get; set; }
            public string deliverycharge { get; set; }
            /// <summary>
            /// Two delivery windows are held as from/to string pairs; nothing here checks that from
            /// precedes to or that the second pair is filled.
            /// </summary>
            public string deliveryhoursfrom1 { get; set; }
            public string deliveryhoursto1 { get; set; }
            public string deliveryhoursfrom2 { get; set; }
            public string deliveryhoursto2 { get; set; }
            public string sc_applicable_on { get; set; }
            public string sc_type { get; set; }
            public string sc_calculate_on { get; set; }
            public string sc_value { get; set; }
            public string tax_on_sc { get; set; }
            /// <summary>
            /// calculatetaxonpacking and calculatetaxondelivery are int while the matching tax id
            /// fields are strings, so a 0 from an unset int cannot be told apart from an explicit
            /// 0.
            /// </summary>
            public int calculatetaxonpacking { get; set; }
            public string pc_taxes_id { get; set; }
            public int calculatetaxondelivery { get; set; }
            public string dc_taxes_id { get; set; }
            public string packaging_applicable_on { get; set; }
            public string packaging_charge { get; set; }
            public string packaging_charge_type { get; set; }
        }

        public class Ordertype
        {
            public int ordertypeid { get; set; }
            public string ordertype { get; set; }
        }

        public class Category
        {
            public string categoryid { get; set; }
            public string active { get; set; }
            /// <summary>
            /// categoryrank is a string, so ordinal sorting puts "10" before "9"; parse it to a
            /// number before ordering categories, and the same holds for itemrank, variationrank
            /// and the other rank fields.
            /// </summary>
            public string categoryrank { get; set; }
            /// <summary>
            /// Parent and group category links are plain strings, with no check that a matching
            /// Category or Group_Categories entry exists in the same push.
            /// </summary>
            public string parent_category_id { get; set; }
            public string categoryname { get; set; }
            public string categorytimings { get; set; }
            public string category_image_url { get; set; }
            public string group_category_id { get; set; }
        }

        public class Group_Categories
        {
            public string id { get; set; }
            public string name { get; set; }
            public string status { get; set; }
            public string rank { get; set; }

        }

        /// <summary>
        /// One menu entry; item_categoryid, item_attributeid and the Addon entries hold string ids
        /// whose names match the Category, Attribute and Addongroup id fields, but nothing here
        /// enforces a match.
        /// </summary>
        public class Item
        {
            public string itemid { get; set; }
            public string itemallowvariation { get; set; }
            public string itemrank { get; set; }
            public string item_categoryid { get; set; }
            public string item_ordertype { get; set; }
            public object[] item_tags { get; set; }
            public Item_Info item_info { get; set; }
            public string item_packingcharges { get; set; }
            public string itemallowaddon { get; set; }
            public string itemaddonbasedon { get; set; }
            public string item_favorite { get; set; }
            public string ignore_taxes { get; set; }
            public string ignore_discounts { get; set; }
            public string in_stock { get; set; }
            public string[] cuisine { get; set; }
            public string variation_groupname { get; set; }
            public Variation[] variation { get; set; }
            public Addon[] addon { get; set; }
            public string is_recommend { get; set; }
            public string itemname { get; set; }
            public string item_attributeid { get; set; }
            public string itemdescription { get; set; }
            public string minimumpreparationtime { get; set; }
            /// <summary>
            /// price and markup_price are strings, so arithmetic needs parsing first; a value like
            /// "120.50" parses as 120.5 only under a culture whose decimal separator is a dot.
            /// </summary>
            public string price { get; set; }
            public string markup_price { get; set; }
            public string active { get; set; }
            public string item_image_url { get; set; }
            public string item_tax { get; set; }
            /// <summary>
            /// tax_inclusive is the only bool in Item; an unset value reads false, the same as an
            /// explicit false.
            /// </summary>
            public bool tax_inclusive { get; set; }
            public string gst_type { get; set; }
            public Mdlpetpooja.Nutrition nutrition { get; set; }
            public string is_combo { get; set; }
            public Combo_Items[] combo_items { get; set; }
        }

        public class Item_Info
        {
            public string spice_level { get; set; }
        }

        /// <summary>
        /// Each nutrient is its own small class, and most share an amount/unit pair; they stay
        /// distinct types, so one cannot be assigned to another's property.
        /// </summary>
        public class Nutrition
        {
            public Mdlpetpooja.Additivemap additiveMap { get; set; }
            public Mdlpetpooja.Allergen[] allergens { get; set; }
            public Mdlpetpooja.Foodamount foodAmount { get; set; }
            public Mdlpetpooja.Calories calories { get; set; }
            public Mdlpetpooja.Protien protien { get; set; }
            public Mdlpetpooja.Mineral[] minerals { get; set; }
            public Mdlpetpooja.Sodium sodium { get; set; }
            public Mdlpetpooja.Carbohydrate carbohydrate { get; set; }
            public Mdlpetpooja.Totalsugar totalSugar { get; set; }
            public Mdlpetpooja.Addedsugar addedSugar { get; set; }
            public Mdlpetpooja.Totalfat totalFat { get; set; }
            public Mdlpetpooja.Saturatedfat saturatedFat { get; set; }
            public Mdlpetpooja.Transfat transFat { get; set; }
            public Mdlpetpooja.Cholesterol cholesterol { get; set; }
            public Mdlpetpooja.Vitamin[] vitamins { get; set; }
            public Mdlpetpooja.Additionalinfo additionalInfo { get; set; }
            public Mdlpetpooja.Fiber fiber { get; set; }
            /// <summary>
            /// servingInfo is a plain string, unlike the structured amounts above it.
            /// </summary>
            public string servingInfo { get; set; }
        }

        /// <summary>
        /// Wraps a single Polyols entry, so this map has one fixed key rather than arbitrary names.
        /// </summary>
        public class Additivemap
        {
            public Mdlpetpooja.Polyols Polyols { get; set; }
        }

        public class Polyols
        {
            /// <summary>
            /// amount is int, so it holds whole numbers only; a reading such as 2.5 cannot be kept
            /// exactly in any of these amount fields.
            /// </summary>
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Foodamount
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Calories
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Protien
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Sodium
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Carbohydrate
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Totalsugar
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Addedsugar
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Totalfat
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Saturatedfat
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Transfat
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Cholesterol
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Additionalinfo
        {
            public string info { get; set; }
            public string remark { get; set; }
        }

        public class Fiber
        {
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Allergen
        {
            public string allergen { get; set; }
            public string allergenDesc { get; set; }
        }

        /// <summary>
        /// Minerals and vitamins carry a name beside amount and unit, so several can sit in one
        /// array, each told apart by name.
        /// </summary>
        public class Mineral
        {
            public string name { get; set; }
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Vitamin
        {
            public string name { get; set; }
            public int amount { get; set; }
            public string unit { get; set; }
        }

        public class Variation
        {
            public string id { get; set; }
            public string variationid { get; set; }
            public string name { get; set; }
            public string groupname { get; set; }
            public string price { get; set; }
            public string markup_price { get; set; }
            public string active { get; set; }
            public string item_packingcharges { get; set; }
            public string variationrank { get; set; }
            public object[] addon { get; set; }
            /// <summary>
            /// variationallowaddon is int while the sibling fields are strings, so an unset value
            /// reads 0.
            /// </summary>
            public int variationallowaddon { get; set; }
        }

        public class Addon
        {
            public string addon_group_id { get; set; }
            public string addon_item_selection_min { get; set; }
            /// <summary>
            /// Both selection limits are strings; parse them before comparing them against a count
            /// of chosen add-ons.
            /// </summary>
            public string addon_item_selection_max { get; set; }
        }

        public class Combo_Items
        {
            public string item_id { get; set; }
            public string is_variation { get; set; }
            public string variation_item_id { get; set; }
            public string name { get; set; }
            /// <summary>
            /// quantity and quantitiy are separate properties, each bound by its own name, and a
            /// value set through one leaves the other null.
            /// </summary>
            public string quantity { get; set; }
            public string quantitiy { get; set; }
        }


        public class Variation1
        {
            public string variationid { get; set; }
            public string name { get; set; }
            public string groupname { get; set; }
            public string status { get; set; }
        }

        public class Addongroup
        {
            public string addongroupid { get; set; }
            public string addongroup_rank { get; set; }
            public string active { get; set; }
            /// <summary>
            /// Each add-on group nests its items directly, unlike Item, which lists its Addon
            /// entries by an addon_group_id string.
            /// </summary>
            public Addongroupitem[] addongroupitems { get; set; }
            public string addongroup_name { get; set; }
        }

        public class Addongroupitem
        {
            public string addonitemid { get; set; }
            public string addonitem_name { get; set; }
            public string addonitem_price { get; set; }
            public string active { get; set; }
            /// <summary>
            /// attributes is a single string here, not an array of Attribute objects.
            /// </summary>
            public string attributes { get; set; }
            public string addonitem_rank { get; set; }
        }

        public class Attribute
        {
            public string attributeid { get; set; }
            public string attribute { get; set; }
            public string active { get; set; }
        }

        public class Discount
        {
            public string discountid { get; set; }
            public string discountname { get; set; }
            public string discounttype { get; set; }
            /// <summary>
            /// The discount value, limits and date and time bounds are all strings; nothing here
            /// checks discountstarts against discountends or that the minimum amount lies below the
            /// maximum.
            /// </summary>
            public string discount { get; set; }
            public string discountordertype { get; set; }
            public string discountapplicableon { get; set; }
            public string discountdays { get; set; }
            public string active { get; set; }
            public string discountontotal { get; set; }
            public string discountstarts { get; set; }
            public string discountends { get; set; }
            public string discounttimefrom { get; set; }
            public string discounttimeto { get; set; }
            public string discountminamount { get; set; }
            public string discountmaxamount { get; set; }
            public string discounthascoupon { get; set; }
            public string discountcategoryitemids { get; set; }
            public string discountmaxlimit { get; set; }
        }

        public class Tax
        {
            public string taxid { get; set; }
            public string taxname { get; set; }
            /// <summary>
            /// The tax value and its rank are text, so ordering taxes by rank needs a numeric
            /// parse.
            /// </summary>
            public string tax { get; set; }
            public string taxtype { get; set; }
            public string tax_ordertype { get; set; }
            public string active { get; set; }
            public string tax_coreortotal { get; set; }
            public string tax_taxtype { get; set; }
            public string rank { get; set; }
            public string consider_in_core_amount { get; set; }
            public string description { get; set; }
        }


      
        #endregion-------------------------dc_module push update all category items end----------------------------

        #region------------------------------dc_module open close store start------------------------

        /// <summary>
        /// store_status is int, so an unset value reads 0, while restID, reason and turn_on_time
        /// stay null until set.
        /// </summary>
        public class storestatusresponse
        {
            public string restID { get; set; }
            public int store_status { get; set; }
            public string reason { get; set; }
            public string turn_on_time { get; set; }
        }

        #endregion----------------------dc_module open close store end--------------------------------

        #region--------out stocks start---------------------
        /// <summary>
        /// One update carries an array of item ids that share a single inStock flag and type, so
        /// items needing different stock states take separate instances.
        /// </summary>
        public class stockupdate
        {
            public string restID { get; set; }
            public Boolean inStock { get; set; }
            public string[] itemID { get; set; }
            public string type { get; set; }
            /// <summary>
            /// Both turn-on times are free strings; nothing here checks that either parses as a
            /// time or which one is set.
            /// </summary>
            public string autoTurnOnTime { get; set; }
            public string customTurnOnTime { get; set; }
        }
        #endregion--------out stocks end-----------------------
    }
}
