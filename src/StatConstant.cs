using System;


namespace LoginQueryTicketPrinting
{
    /// <summary>
    /// 角色定义
    /// </summary>
    public enum StateRole
    {   
        /// <summary>
        /// 外部应用商户号
        /// </summary>
        kRoleOutMchId = 1,
        /// <summary>
        /// 商户号
        /// </summary>
        kRoleMchId = 2,
        /// <summary>
        /// 商户UIN
        /// </summary>
        kRoleMchUin = 3,
        /// <summary>
        /// 外部子商户号
        /// </summary>
        kRoleOutSubMchId = 4,
        /// <summary>
        /// 特约商户号
        /// </summary>
        kRoleSubMchId = 5,
        /// <summary>
        /// 外部门店号
        /// </summary>
        kRoleOutShopId = 6, 
        /// <summary>
        /// 门店号
        /// </summary>
        kRoleShopId = 7,
        /// <summary>
        /// 操作员
        /// </summary>
        kRoleStaffId = 8,
        /// <summary>
        /// 商户号
        /// </summary>
        kRoleMdm = 14,
        /// <summary>
        /// 特约商户号
        /// </summary>
        kRoleSubMdm = 15,
        /// <summary>
        /// 统计商户级别
        /// </summary>
        kRoleMch = 9,
        /// <summary>
        /// 统计外部商户级别
        /// </summary>
        kRoleMchSub = 10,
        /// <summary>
        /// 统计子商户级别
        /// </summary>
        kRoleSubMch = 11,
        /// <summary>
        /// 统计门店级别
        /// </summary>
        kRoleShop = 12,
        /// <summary>
        /// 统计操作员级别
        /// </summary>
        kRoleStaff = 13
    }

    public enum StateType
    {
        kDaily = 1,
        kWeekly = 3,
        kMonthly = 2,
        kYearly = 4,
        kDailySum = 5,
        kWeeklySum = 6,
        kMonthlySum = 7,
        kYearlySum = 8,
        kDailyEach = 9,     // 按天统计数据
        kWeeklyEach = 10,   // 按周统计数据
        kMonthlyEach = 11,  // 按月统计数据
        kYearlyEach = 12    // 按年统计数据
    }

    /// <summary>
    /// 登录状态
    /// </summary>
    public enum LoginState
    {
        PROLOGIN,
        LOGINPASS,
        LOGINCHECK,
        LOGINCHECKED,
        LOGINSUCCSEE, 
    }

    /// <summary>
    /// 操作员的角色 1、特约商户 2、门店 3、操作员 4、商户
    /// </summary>
    public enum ManagerType
    {
        kManagerTypeMchManager = 4,
        kManagerTypeSubMchManager = 1,
        kManagerTypeShopManager = 2,
        kManagerTypeShopStaff = 3,
        kManagerTypeNotManager = 100
    }

    internal interface IBackground
    {
        /// <summary>
        /// 执行任务
        /// </summary>
        /// <param name="argv">任务数据</param>
        /// <returns>任务结果，该结果将会传递给DoWorkComplete函数处理</returns>
        Object DoWork(Object argv);

        /// <summary>
        /// DoWork()函数执行完毕之后最执行函数，DoWork中返回的对象传递给该函数
        /// </summary>
        void DoWorkComplete(Object argv);

        /// <summary>
        /// 任务被加入到队列中去的时间
        /// </summary>
        DateTime InsertTime
        {
            get;
            set;
        }
    }
}
