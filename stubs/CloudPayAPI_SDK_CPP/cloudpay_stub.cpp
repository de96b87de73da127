/*
 * Stand-in for CloudPayAPI_SDK_CPP.dll, the payment service's native SDK, and through it the
 * service's server, neither of which can be had here. Built as libCloudPayAPI_SDK_CPP.so, the name
 * Mono resolves for DllImport("CloudPayAPI_SDK_CPP.dll"). It exports the seven functions that
 * SDKwrapper declares (cdecl, UTF-8 JSON in NUL-terminated byte arrays, return codes).
 *
 * It plays the service's side from a data file named by CLOUDPAY_STUB_DATA (default
 * cloudpay_stub.json in the working directory), read on every call: mch_info, sub_mch_info,
 * shop_infos with their staff_infos, the scanning staff member (staff_id, manager_type), how many
 * login checks answer "not scanned yet" (unscanned_checks) and the orders. The conf saved by init
 * goes to <data file>.conf and uploaded log lines to <data file>.upload.log.
 *
 * Sums: total_* over pay orders, success_* over pay orders in a paid state (WeChat 2, 3, 4;
 * Alipay 2, 3, 6), refund_* over refunds in state 2, net_* = success_* - refund_*.
 */
#include <nlohmann/json.hpp>

#include <algorithm>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <fstream>
#include <map>
#include <mutex>
#include <stdexcept>
#include <string>

using nlohmann::json;

namespace {

std::mutex g_lock;
char g_errmsg[4096];
std::map<std::string, int> g_activators;
int g_next_activator = 1;

struct StubError : std::runtime_error {
    int code;
    StubError(const std::string& msg, int c = -1) : std::runtime_error(msg), code(c) {}
};

std::string data_path()
{
    const char* path = std::getenv("CLOUDPAY_STUB_DATA");
    return path && *path ? path : "cloudpay_stub.json";
}

json load_data()
{
    std::ifstream in(data_path());
    if (!in) {
        throw StubError("cannot read data file " + data_path());
    }
    return json::parse(in);
}

json parse_request(const char* req)
{
    json j = json::parse(req ? req : "", nullptr, false);
    if (!j.is_object()) {
        throw StubError("request is not a JSON object");
    }
    return j;
}

void write_answer(const json& answer, char* buf, int len)
{
    std::string text = answer.dump();
    if (text.size() + 1 > static_cast<size_t>(len)) {
        throw StubError("buffer too small: " + std::to_string(text.size() + 1) + " bytes needed");
    }
    std::memcpy(buf, text.c_str(), text.size() + 1);
}

template <typename F>
int guarded(F f)
{
    std::lock_guard<std::mutex> guard(g_lock);
    try {
        return f();
    } catch (const StubError& e) {
        std::snprintf(g_errmsg, sizeof g_errmsg, "%s", e.what());
        return e.code;
    } catch (const std::exception& e) {
        std::snprintf(g_errmsg, sizeof g_errmsg, "%s", e.what());
        return -1;
    }
}

long long num(const json& j, const char* key)
{
    return j.contains(key) && j[key].is_number() ? j[key].get<long long>() : 0;
}

std::string str(const json& j, const char* key)
{
    return j.contains(key) && j[key].is_string() ? j[key].get<std::string>() : "";
}

bool paid(const json& order)
{
    long long state = num(order, "order_state");
    return num(order, "pay_platform") == 1 ? (state >= 2 && state <= 4) : (state == 2 || state == 3 || state == 6);
}

void add_order(json& sums, const json& order)
{
    if (num(order, "order_type") == 1) {
        sums["total_amount"] = num(sums, "total_amount") + num(order, "total_fee");
        sums["total_count"] = num(sums, "total_count") + 1;
        if (paid(order)) {
            sums["success_amount"] = num(sums, "success_amount") + num(order, "total_fee");
            sums["success_count"] = num(sums, "success_count") + 1;
            sums["pay_settle_amount"] = num(sums, "pay_settle_amount") + num(order, "settlement_total_fee");
        }
    } else if (num(order, "refund_order_state") == 2) {
        sums["refund_amount"] = num(sums, "refund_amount") + num(order, "refund_fee");
        sums["refund_count"] = num(sums, "refund_count") + 1;
        sums["refund_settle_amount"] = num(sums, "refund_settle_amount") + num(order, "settlement_refund_fee");
    }
    sums["net_amount"] = num(sums, "success_amount") - num(sums, "refund_amount");
    sums["net_count"] = num(sums, "success_count") - num(sums, "refund_count");
    sums["settle_amount"] = num(sums, "pay_settle_amount") - num(sums, "refund_settle_amount");
}

json empty_sums()
{
    json sums = json::object();
    for (const char* key : {"total_amount", "total_count", "success_amount", "success_count", "refund_amount",
                            "refund_count", "net_amount", "net_count", "settle_amount", "pay_settle_amount",
                            "refund_settle_amount"}) {
        sums[key] = 0;
    }
    return sums;
}

bool in_range(const json& order, const json& req)
{
    long long created = num(order, "create_time");
    return created >= num(req, "start_time") && created <= num(req, "end_time");
}

bool same_platform_and_trade(const json& order, const json& req)
{
    return (num(req, "pay_platform") == 0 || num(order, "pay_platform") == num(req, "pay_platform"))
        && (num(req, "trade_type") == 0 || num(order, "trade_type") == num(req, "trade_type"));
}

json page_of(const json& rows, const json& req)
{
    long long size = num(req, "page_size"), first = (num(req, "page_num") - 1) * size;
    json page = json::array();
    for (long long i = std::max(0LL, first); i < first + size && i < static_cast<long long>(rows.size()); ++i) {
        page.push_back(rows[i]);
    }
    return page;
}

time_t next_period(time_t start, long long stat_type)
{
    std::tm tm = *std::localtime(&start);
    if (stat_type == 9) {
        tm.tm_mday += 1;
    } else if (stat_type == 10) {
        tm.tm_mday += 7;
    } else if (stat_type == 11) {
        tm.tm_mon += 1;
    } else {
        throw StubError("unknown stat_type " + std::to_string(stat_type));
    }
    tm.tm_isdst = -1;
    return std::mktime(&tm);
}

} // namespace

extern "C" {

int cloud_pay_security_login(const char* req, char* buf, int len)
{
    return guarded([&] {
        json request = parse_request(req), data = load_data();
        std::string sub_mch_id = str(request, "out_sub_mch_id");
        if (!sub_mch_id.empty() && sub_mch_id != str(data["sub_mch_info"], "out_sub_mch_id")) {
            throw StubError("invalid sub_mch_id: " + sub_mch_id);
        }
        std::string activator = "activator-" + std::to_string(std::time(nullptr)) + "-" + std::to_string(g_next_activator++);
        write_answer({{"activator", activator}, {"qr_code_url", "cloudpay-stub://login?activator=" + activator}}, buf, len);
        g_activators[activator] = 0;
        return 0;
    });
}

int cloud_pay_security_login_check(const char* req, char* buf, int len)
{
    return guarded([&] {
        std::string activator = str(parse_request(req), "activator");
        auto found = g_activators.find(activator);
        if (found == g_activators.end()) {
            throw StubError("unknown activator: " + activator);
        }
        json data = load_data();
        if (found->second++ < num(data, "unscanned_checks")) {
            throw StubError("not scanned yet", -2);
        }
        json answer = {{"manager_type", data["manager_type"]}, {"staff_id", data["staff_id"]},
                       {"mch_info", data["mch_info"]}, {"sub_mch_info", data["sub_mch_info"]},
                       {"shop_infos", data["shop_infos"]}};
        std::ifstream saved(data_path() + ".conf");
        bool initialised = static_cast<bool>(saved);
        if (initialised) {
            answer["conf"] = json::parse(saved);
        }
        write_answer(answer, buf, len);
        g_activators.erase(found);
        return initialised ? 0 : 1;
    });
}

int cloud_pay_security_init(const char* req)
{
    return guarded([&] {
        json conf = parse_request(req);
        if (!conf.contains("common_conf")) {
            throw StubError("init conf has no common_conf");
        }
        std::ofstream(data_path() + ".conf") << conf.dump(2);
        return 0;
    });
}

int cloud_pay_order_detail(const char* req, char* buf, int len)
{
    return guarded([&] {
        json request = parse_request(req), data = load_data(), matches = json::array();
        for (const json& order : data["orders"]) {
            if (in_range(order, request) && same_platform_and_trade(order, request)
                && (str(request, "out_shop_id").empty() || str(order, "out_shop_id") == str(request, "out_shop_id"))
                && (str(request, "staff_id").empty() || str(order, "staff_id") == str(request, "staff_id"))
                && (num(request, "query_order_type") == 0 || num(order, "order_type") == num(request, "query_order_type"))) {
                matches.push_back(order);
            }
        }
        std::stable_sort(matches.begin(), matches.end(), [](const json& a, const json& b) {
            return num(a, "create_time") > num(b, "create_time");
        });
        json answer = {{"total_count", matches.size()}, {"order_detail", page_of(matches, request)}};
        if (request.value("enable_overview", false)) {
            json overview = empty_sums();
            for (const json& order : matches) {
                add_order(overview, order);
            }
            answer["overview"] = overview;
        }
        write_answer(answer, buf, len);
        return 0;
    });
}

int cloud_pay_order_stat(const char* req, char* buf, int len)
{
    return guarded([&] {
        json request = parse_request(req), data = load_data(), rows = json::array();
        json shops = request.value("shops", json::array());
        long long role = num(request, "stat_role");
        if (role == 12) {
            for (const json& shop : shops) {
                json row = empty_sums();
                row["out_shop_id"] = shop;
                rows.push_back(row);
            }
        } else if (role == 11) {
            for (time_t start = num(request, "start_time"); start < num(request, "end_time");
                 start = next_period(start, num(request, "stat_type"))) {
                json row = empty_sums();
                row["date"] = start;
                rows.push_back(row);
            }
        } else {
            throw StubError("unknown stat_role " + std::to_string(role));
        }
        json overview = empty_sums();
        for (const json& order : data["orders"]) {
            if (!in_range(order, request) || !same_platform_and_trade(order, request)
                || std::find(shops.begin(), shops.end(), str(order, "out_shop_id")) == shops.end()) {
                continue;
            }
            for (json& row : rows) {
                bool hit = role == 12 ? row["out_shop_id"] == str(order, "out_shop_id")
                    : num(order, "create_time") >= num(row, "date")
                        && num(order, "create_time") < next_period(num(row, "date"), num(request, "stat_type"));
                if (hit) {
                    add_order(row, order);
                    add_order(overview, order);
                }
            }
        }
        write_answer({{"total_count", rows.size()}, {"details", page_of(rows, request)}, {"overview", overview}}, buf, len);
        return 0;
    });
}

const char* cloud_pay_get_errmsg()
{
    return g_errmsg;
}

int cloud_pay_app_log_upload(const char* req)
{
    return guarded([&] {
        json line = parse_request(req);
        std::ofstream(data_path() + ".upload.log", std::ios::app) << json{{"level", line["level"]}, {"log", line["log"]}}.dump() << "\n";
        return 0;
    });
}

}
