namespace AssemblyDefinition
{
    class GlobalDefinition
    {
        private const string _this_year = "2016";

        private const string _filever_major = "7";
        private const string _filever_minor = "5";
        private const string _filever_revision = "3";
        private const string _filever_build_number = "0010";

        private const string _prodver_major = "7";
        private const string _prodver_minor = "5";
        private const string _prodver_revision = "3";
        private const string _prodver_build_number = "0010";

        private const string _product_name = "EDIUS";
        private const string str_copyright_year = "2013-" + _this_year;

        public const string company_name = "IxmeZo K.K.";
        /// <summary>
        /// Joined at compile time, e.g. 7, 5, 3 and "0010" give "7.5.3.0010". The build part keeps
        /// its leading zeros because every part is text, not a number.
        /// </summary>
        public const string file_version = _filever_major + "." + _filever_minor + "." + _filever_revision + "." + _filever_build_number;
        public const string product_name = _product_name;
        public const string product_version = _prodver_major + "." + _prodver_minor + "." + _prodver_revision + "." + _prodver_build_number;
        public const string legal_trademarks = _product_name + " is a registered trademark of IxmeZo K.K.";
        public const string legal_copyright = "Copyright (C) " + str_copyright_year + " IxmeZo K.K. All rights reserved.";
        public const string file_description = "DrataTec";
    }
}
