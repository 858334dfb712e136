using System.ComponentModel;

namespace GarmeZa.Enums
{
    /// <summary>
    /// CCO异常状态字
    /// </summary>
    public enum ErrorStatusWord
    {
        /// <summary>
        /// 数据单元标识无效
        /// </summary>
        [Description("数据单元标识无效")]
        InvalidDataUnit = 1,
        /// <summary>
        /// 报文长度错误
        /// </summary>
        [Description("报文长度错误")]
        WrongLength = 2,
        /// <summary>
        /// 检验和错误
        /// </summary>
        [Description("检验和错误")]
        ChecksumError = 3,
        /// <summary>
        /// Fn不存在
        /// </summary>
        [Description("Fn不存在")]
        FnDoesNotExist = 4,
        /// <summary>
        /// 格式错误
        /// </summary>
        [Description("格式错误")]
        WrongFormat = 5,
        /// <summary>
        /// 重复的电表地址
        /// </summary>
        [Description("重复的电表地址")]
        DuplicateMeterAddress = 6,
        /// <summary>
        /// 电表地址不存在（安装错误）
        /// </summary>
        [Description("电表地址不存在（安装错误）")]
        MeterAddressDoesNotExist = 7,
        /// <summary>
        /// 电表不响应
        /// </summary>
        [Description("电表不响应")]
        MeterIsNotResponding = 8,
        /// <summary>
        /// CCO忙
        /// </summary>
        [Description("CCO忙")]
        CCOIsBusy = 9,
        /// <summary>
        /// CCO不支持此命令
        /// </summary>
        [Description("CCO不支持此命令")]
        CCODoesNotSupportThisCommand = 10,
        /// <summary>
        /// 从节点地址错误，地址不存在
        /// </summary>
        [Description("从节点地址错误，地址不存在")]
        SlaveNodeDoesNotAnswer = 11,
        /// <summary>
        /// 从节点地址错误，不存在这个网络中
        /// </summary>
        [Description("从节点地址错误，不存在这个网络中")]
        SlaveNodeIsNotInTheNetwork = 12,
    }
    /// <summary>
    /// CCO工作状态字
    /// </summary>
    public enum WorkingStatusWord
    {
        /// <summary>
        /// 空闲
        /// </summary>
        [Description("空闲")]
        Idle = 0,
        /// <summary>
        /// 从节点登录
        /// </summary>
        [Description("从节点登录")]
        SlaveNodeRegistration = 1,
        /// <summary>
        /// IAP升级
        /// </summary>
        [Description("IAP升级")]
        IAPUpdating = 2
    }

    /// <summary>
    /// 模块类型
    /// </summary>
    public enum ModuleType
    {
        /// <summary>
        /// STA
        /// </summary>
        [Description("STA")]
        STA = 0,
        /// <summary>
        /// CCO
        /// </summary>
        [Description("CCO")]
        CCO = 1,
        /// <summary>
        /// STA Broadcast
        /// </summary>
        [Description("STABroadcast")]
        STABroadcast = 2,
        /// <summary>
        /// CKQ
        /// </summary>
        [Description("CKQ")]
        CKQ = 3
    }

    /// <summary>
    /// 文件类型标识
    /// </summary>
    public enum FileID : byte
    {
        /// <summary>
        /// IAP清除标志
        /// </summary>
        [Description("IAP清除标志")]
        ClearIAP = 0,
        /// <summary>
        /// 升级CCO固件
        /// </summary>
        [Description("升级CCO固件")]
        UpgradeCCO = 3,
        /// <summary>
        /// 升级STA固件
        /// </summary>
        [Description("升级STA固件")]
        UpgradeSTA = 8
    }

    /// <summary>
    /// 通信模块类型标志
    /// </summary>
    public enum CommunicationModuleIdentification : byte
    {
        /// <summary>
        /// These values are the module type codes carried in a frame; they are kept as bytes so
        /// they can be written directly.
        /// </summary>
        CCO = 0,
        Meter = 4
    }
}
