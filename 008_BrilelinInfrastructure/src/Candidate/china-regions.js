// Administrative regions used by the demo data, the spreadsheet template examples and the tests:
// provinces with their cities and districts (code and name). Extend with further regions as needed.
export const chinaRegions = [
  {"code": "320000", "name": "江苏省", "cities": [
    {"code": "320700", "name": "连云港市", "districts": [
      {"code": "320703", "name": "连云区"},
      {"code": "320706", "name": "海州区"},
      {"code": "320707", "name": "赣榆区"}
    ]}
  ]},
  {"code": "330000", "name": "浙江省", "cities": [
    {"code": "330100", "name": "杭州市", "districts": [
      {"code": "330102", "name": "上城区"},
      {"code": "330105", "name": "拱墅区"},
      {"code": "330106", "name": "西湖区"},
      {"code": "330108", "name": "滨江区"},
      {"code": "330109", "name": "萧山区"},
      {"code": "330110", "name": "余杭区"}
    ]},
    {"code": "330200", "name": "宁波市", "districts": [
      {"code": "330203", "name": "海曙区"},
      {"code": "330212", "name": "鄞州区"}
    ]}
  ]}
];
